/*
 * Builds the settings panel of the SDD analysis view by hand with a RenderTreeBuilder. Each
 * section is a div with an eyebrow heading, DevExpress switch checkboxes and segmented button
 * groups, and their callbacks write straight into the component's private fields or into
 * AiSettings. Each callback is created with this as receiver, so the component re-renders after a
 * click. That re-render is how the primary highlight and the disabled states follow the new
 * values. The rest of the file holds small handlers for the media gallery, a grid cell template,
 * pane column toggles, recycle bin flags and activity rename or delete.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Categories;
using Soltelix.Core.Media;
using Soltelix.Core.Sdd;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView : ComponentBase, IDisposable
{
    // === Nastavitve ===
    private void BuildSettingsSections(RenderTreeBuilder builder)
    {
        // Položaj nove vrstice
        builder.OpenElement(1147, "div");
        // Sequence numbers are fixed per source position so Blazor can diff renders. AddEyebrow
        // uses three of them (1149 to 1151), which is why the next number jumps to 1153.
        builder.AddAttribute(1148, "class", "sdd-nastavitve-section mma-settings-group");
        AddEyebrow(builder, 1149, Loc["set.row"]);
        builder.OpenElement(1153, "div");
        builder.AddAttribute(1154, "class", "sdd-neworder");
        builder.AddAttribute(1155, "role", "group");
        builder.AddAttribute(1156, "aria-label", Loc["set.rowAria"]);
        builder.OpenElement(1157, "button");
        // Only the button whose mode matches _newRowAtTop gets mma-btn-primary, so exactly one of
        // the pair is highlighted at a time.
        builder.AddAttribute(1158, "class", "mma-btn " + (_newRowAtTop ? "mma-btn-primary" : ""));
        builder.AddAttribute(1159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetNewRowMode(true)));
        builder.AddContent(1160, "↑ ");
        builder.AddContent(1161, Loc["set.top"]);
        builder.CloseElement();
        builder.OpenElement(1163, "button");
        builder.AddAttribute(1164, "class", "mma-btn " + (!_newRowAtTop ? "mma-btn-primary" : ""));
        builder.AddAttribute(1165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetNewRowMode(false)));
        builder.AddContent(1166, "↓ ");
        builder.AddContent(1167, Loc["set.bottom"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Brisanje
        builder.OpenElement(1169, "div");
        builder.AddAttribute(1170, "class", "sdd-nastavitve-section mma-settings-group");
        AddEyebrow(builder, 1171, Loc["set.del"]);
        // Each switch gets the current value, a setter lambda and an expression that reads the
        // same field; the three must refer to one field or the switch shows one value and writes
        // another.
        AddSwitch(builder, 1175, _askBeforeDelete, v => _askBeforeDelete = v, () => _askBeforeDelete, Loc["set.askDel"]);
        builder.CloseElement();

        // Napovedovalnik
        builder.OpenElement(1183, "div");
        builder.AddAttribute(1184, "class", "sdd-nastavitve-section mma-settings-group");
        AddEyebrow(builder, 1185, Loc["set.pred"]);
        AddSwitch(builder, 1189, _predictorEnabled, v => _predictorEnabled = v, () => _predictorEnabled, Loc["set.predOn"]);
        builder.OpenElement(1197, "div");
        builder.AddAttribute(1198, "class", "sdd-neworder");
        builder.AddAttribute(1199, "style", "margin-top:0.5rem");
        builder.OpenElement(1200, "span");
        builder.AddAttribute(1201, "class", "sdd-neworder-label");
        builder.AddContent(1202, Loc["set.depth"]);
        builder.CloseElement();
        builder.OpenElement(1204, "div");
        builder.AddAttribute(1205, "class", "sdd-depth-seg");
        builder.AddAttribute(1206, "role", "group");
        builder.AddAttribute(1207, "aria-label", Loc["set.depthAria"]);
        // Renders depth buttons 1 to 5. The one equal to _predictorDepth is highlighted, so a
        // stored depth outside that range highlights none.
        for (int d = 1; d <= 5; d++)
        {
            // A for loop shares one d across iterations. Without this copy every click lambda
            // would see the final value 6, so any button would set _predictorDepth to 6.
            var depth = d;
            builder.OpenElement(1208, "button");
            builder.AddAttribute(1209, "type", "button");
            builder.AddAttribute(1210, "class", "mma-btn sdd-depth-btn " + (_predictorDepth == depth ? "mma-btn-primary" : ""));
            // Switching the predictor off only disables the buttons; _predictorDepth keeps its
            // value for when it is switched back on.
            builder.AddAttribute(1211, "disabled", !_predictorEnabled);
            // Repeating the same sequence numbers inside the loop is allowed; the unkeyed sibling
            // buttons are matched by position between renders.
            builder.AddAttribute(1212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _predictorDepth = depth));
            builder.AddContent(1213, depth);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Predlogi AI v živo
        if (!Limits.Enabled)
        {
            // This whole AI section is rendered only when Limits.Enabled is false.
            builder.OpenElement(1214, "div");
            builder.AddAttribute(1215, "class", "sdd-nastavitve-section mma-settings-group");
            AddEyebrow(builder, 1216, Loc["ai.suggestLive"]);
            AddSwitch(builder, 1220, AiSettings.Enabled, v => AiSettings.Enabled = v, () => AiSettings.Enabled, Loc["ai.suggestLive"]);
            builder.OpenElement(1228, "p");
            builder.AddAttribute(1229, "class", "mma-empty-hint");
            builder.AddAttribute(1230, "style", "margin:0.35rem 0 0");
            builder.AddContent(1231, Loc["ai.suggestLiveHint"]);
            builder.CloseElement();
            builder.OpenElement(1233, "div");
            builder.AddAttribute(1234, "class", "sdd-neworder");
            builder.AddAttribute(1235, "style", "margin-top:0.5rem");
            builder.OpenElement(1236, "span");
            builder.AddAttribute(1237, "class", "sdd-neworder-label");
            builder.AddContent(1238, Loc["ai.suggestTimeout"]);
            builder.CloseElement();
            builder.OpenElement(1240, "input");
            builder.AddAttribute(1241, "type", "number");
            builder.AddAttribute(1242, "class", "mma-input");
            builder.AddAttribute(1243, "style", "width:6rem");
            builder.AddAttribute(1244, "aria-label", Loc["ai.suggestTimeout"]);
            // min and max are browser input constraints only; the value that is stored comes from
            // OnAiTimeoutChanged.
            builder.AddAttribute(1245, "min", 5);
            builder.AddAttribute(1246, "max", 120);
            // The value is bound one way. Edits reach AiSettings only through the change event,
            // which fires when the field is committed, not on each keystroke.
            builder.AddAttribute(1247, "value", AiSettings.TimeoutSeconds);
            builder.AddAttribute(1248, "disabled", !AiSettings.Enabled);
            builder.AddAttribute(1249, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnAiTimeoutChanged));
            builder.CloseElement();
            builder.CloseElement();
            // The property pattern matches only a non-null LastFailure and binds it to failure for
            // the message.
            if (AiSuggest.LastFailure is { } failure)
            {
                builder.OpenElement(1250, "p");
                builder.AddAttribute(1251, "class", "mma-empty-hint");
                builder.AddContent(1252, Loc.F("ai.unreachable", new object[] { failure }));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Paleta
        builder.OpenElement(1253, "div");
        builder.AddAttribute(1254, "class", "sdd-nastavitve-section mma-settings-group");
        AddEyebrow(builder, 1255, Loc["set.pal"]);
        AddSwitch(builder, 1259, _paletteEnabled, v => _paletteEnabled = v, () => _paletteEnabled, Loc["set.palOn"]);
        builder.OpenElement(1267, "div");
        builder.AddAttribute(1268, "class", "sdd-neworder");
        builder.AddAttribute(1269, "style", "margin-top:0.5rem");
        builder.OpenElement(1270, "span");
        builder.AddAttribute(1271, "class", "sdd-neworder-label");
        builder.AddContent(1272, Loc["set.rows"]);
        builder.CloseElement();
        builder.OpenElement(1274, "div");
        builder.AddAttribute(1275, "class", "sdd-depth-seg");
        builder.AddAttribute(1276, "role", "group");
        builder.AddAttribute(1277, "aria-label", Loc["set.rowsAria"]);
        // Same segmented pattern as the depth buttons, with palette row counts 1 to 4 and each
        // button disabled while the palette is off.
        for (int r = 1; r <= 4; r++)
        {
            var rows = r;
            builder.OpenElement(1278, "button");
            builder.AddAttribute(1279, "type", "button");
            builder.AddAttribute(1280, "class", "mma-btn sdd-depth-btn " + (_paletteRows == rows ? "mma-btn-primary" : ""));
            builder.AddAttribute(1281, "disabled", !_paletteEnabled);
            builder.AddAttribute(1282, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _paletteRows = rows));
            builder.AddContent(1283, rows);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(1285, "div");
        builder.AddAttribute(1286, "class", "sdd-neworder");
        builder.AddAttribute(1287, "style", "margin-top:0.5rem");
        builder.OpenElement(1288, "span");
        builder.AddAttribute(1289, "class", "sdd-neworder-label");
        builder.AddContent(1290, Loc["set.sort"]);
        builder.CloseElement();
        builder.OpenElement(1292, "div");
        builder.AddAttribute(1293, "class", "sdd-neworder");
        builder.AddAttribute(1294, "role", "group");
        builder.AddAttribute(1295, "aria-label", Loc["set.sortAria"]);
        // Each PaletteSortOptions entry is deconstructed into the sort value to store and the
        // localization key for its button text.
        foreach (var (sort, labelKey) in PaletteSortOptions)
        {
            // The copy ties the click lambda to this iteration's value; a foreach variable is
            // already fresh per iteration, so this matches the for loops above.
            var option = sort;
            builder.OpenElement(1296, "button");
            builder.AddAttribute(1297, "type", "button");
            builder.AddAttribute(1298, "class", "mma-btn " + (_paletteSort == option ? "mma-btn-primary" : ""));
            builder.AddAttribute(1299, "disabled", !_paletteEnabled);
            builder.AddAttribute(1300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _paletteSort = option));
            builder.AddContent(1301, Loc[labelKey]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence, sequence + 1 and sequence + 2, so callers must leave a gap of at least three
    /// numbers before their next sequence.
    /// </summary>
    private static void AddEyebrow(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "mma-eyebrow");
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    private void AddSwitch(RenderTreeBuilder builder, int sequence, bool value, Action<bool> setValue,
        Expression<Func<bool>> valueExpression, string label)
    {
        // The region gives the checkbox its own sequence space starting at 0. That lets several
        // switches share this helper without clashing with the caller's numbering.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "CheckType", CheckType.Switch);
        builder.AddComponentParameter(2, "Checked", value);
        builder.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
        // The value, changed callback and expression follow Blazor's binding pattern for component
        // parameters.
        builder.AddComponentParameter(4, "CheckedExpression", valueExpression);
        // The label is rendered as child content through a nested fragment whose sequence also
        // starts at 0.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, label)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void OnAiTimeoutChanged(ChangeEventArgs e)
    {
        // A null value turns into a null string and TryParse returns false. Empty or non-numeric
        // text leaves the timeout unchanged, and any parsed integer is stored as is.
        if (int.TryParse(e.Value?.ToString(), out var seconds))
            AiSettings.TimeoutSeconds = seconds;
    }

    // === Galerija ===
    private void BuildMediaGallery(RenderTreeBuilder builder)
    {
        // Embeds the gallery for the SDD method, passing Id as the analysis id.
        builder.OpenComponent<MediaGallery>(1306);
        builder.AddComponentParameter(1307, "Method", MediaMethod.Sdd);
        builder.AddComponentParameter(1308, "AnalysisId", Id);
        builder.CloseComponent();
    }

    // === Celice mreže ===
    private RenderFragment<GridDataColumnCellDisplayTemplateContext> PrimaryCodeCellTemplate => context => builder =>
        builder.AddContent(239, CodeCell((SddEventRow)context.DataItem, SddClassification.DimensionOrder(_activeSystem?.Kind)[0]));

    /// <summary>
    /// Static setter for a row's ActivityName; it can be passed as a method group wherever an
    /// update delegate is needed.
    /// </summary>
    private static void SetRowActivityName(SddEventRow row, string value) => row.ActivityName = value;

    // === Stolpci podokna ===
    private static bool IsChecked(ChangeEventArgs e) => e.Value is true;

    /// <summary>
    /// Each pane column handler stores whether its checkbox is checked. IsChecked is true only for
    /// a boxed true, so a null or non-bool value counts as unchecked.
    /// </summary>
    private void OnPaneColDateChanged(ChangeEventArgs e) => _paneColDate = IsChecked(e);
    private void OnPaneColTimeChanged(ChangeEventArgs e) => _paneColTime = IsChecked(e);
    private void OnPaneColActChanged(ChangeEventArgs e) => _paneColAct = IsChecked(e);
    private void OnPaneColNoteChanged(ChangeEventArgs e) => _paneColNote = IsChecked(e);
    private void OnPaneColIndexChanged(ChangeEventArgs e) => _paneColIndex = IsChecked(e);
    private void OnPaneColLChanged(ChangeEventArgs e) => _paneColL = IsChecked(e);
    private void OnPaneColConnChanged(ChangeEventArgs e) => _paneColConn = IsChecked(e);
    private void OnPaneColDurChanged(ChangeEventArgs e) => _paneColDur = IsChecked(e);
    private void OnPaneColExclChanged(ChangeEventArgs e) => _paneColExcl = IsChecked(e);
    private void OnPaneColMChanged(ChangeEventArgs e) => _paneColM = IsChecked(e);
    private void OnPaneColBChanged(ChangeEventArgs e) => _paneColB = IsChecked(e);
    private void OnPaneColAChanged(ChangeEventArgs e) => _paneColA = IsChecked(e);
    private void OnPaneColVChanged(ChangeEventArgs e) => _paneColV = IsChecked(e);
    private void OnPaneColCustomChanged(ChangeEventArgs e) => _paneColCustom = IsChecked(e);

    // === Koš ===
    private void OpenRecycle() => _recycleOpen = true;
    /// <summary>
    /// Sets only the confirmation flag; the bin is cleared elsewhere once that confirmation is
    /// accepted.
    /// </summary>
    private void AskClearBin() => _confirmClearBin = true;
    /// <summary>
    /// Dropping the flag closes the confirmation without touching the bin's contents.
    /// </summary>
    private void CancelClearBin() => _confirmClearBin = false;

    // === Preimenovanje / brisanje aktivnosti ===
    private void CaptureDeleteConfirmButton(ElementReference reference) => _deleteConfirmBtn = reference;

    /// <summary>
    /// Returns a closure that compares each activity's Id with the captured Guid.
    /// </summary>
    private static Func<SddActivity, bool> ActivityIdIs(Guid id) => a => a.Id == id;

    private void OnRenameKeyDown(KeyboardEventArgs e)
    {
        // Enter confirms and returns at once, so the Escape check is skipped; any other key is
        // ignored.
        if (e.Key == "Enter")
        {
            ConfirmRenameActivity();
            return;
        }
        if (e.Key == "Escape")
            CancelRenameActivity();
    }

    /// <summary>
    /// A null input value is stored as an empty string, so this handler never leaves _renameActName
    /// null.
    /// </summary>
    private void OnRenameInput(ChangeEventArgs e) => _renameActName = e.Value?.ToString() ?? string.Empty;

    /// <summary>
    /// Setting _deleteActId back to null is what drops the pending delete; no activity is removed
    /// here.
    /// </summary>
    private void CancelDeleteActivity() => _deleteActId = null;
}
