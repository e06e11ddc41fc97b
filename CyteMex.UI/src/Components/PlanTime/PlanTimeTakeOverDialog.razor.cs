/*
 * A modal dialog that copies readings from a stored study into a plan-time document, built by hand
 * as a render tree. All state lives in a PlanTimeTakeOverModel, created from Doc and Source in
 * OnInitialized and loaded in OnInitializedAsync. Rendering follows the model's flags in a fixed
 * order: list failure, list loading, no studies, then the study picker. Mode, values and preview
 * appear only once both a study and a section are set. Every handler calls a model setter, the
 * model result leaves through OnAdd, and the action buttons render in every state so the dialog
 * can always be cancelled.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.PlanTime;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Z2;
using CyteMex.UI.Services;


namespace CyteMex.UI.Components.PlanTime;

public class PlanTimeTakeOverDialog : ComponentBase
{
    /// <summary>
    /// Bare attribute added to every element so that Blazor CSS-isolation selectors for this
    /// component match the hand-built markup; an element missing it would not pick up those scoped
    /// styles.
    /// </summary>
    private const string Scope = "b-5bszk4wyfy";

    /// <summary>
    /// Defaults to an empty document, so Doc is non-null before parameters arrive; Values and
    /// Preview read Doc.Parameters and Doc.Header directly.
    /// </summary>
    [Parameter, EditorRequired] public PlanTimeDocument Doc { get; set; } = new();
    [Parameter, EditorRequired] public IZ2StudySource Source { get; set; } = default!;
    [Parameter] public EventCallback<PlanTimeTakeOverResult> OnAdd { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>
    /// Assigned in OnInitialized, which runs before OnInitializedAsync, so the model exists when
    /// LoadAsync starts and when the first render happens while that load is still pending.
    /// </summary>
    private PlanTimeTakeOverModel _m = null!;

    protected override void OnInitialized() => _m = new PlanTimeTakeOverModel(Doc, Source);
    protected override Task OnInitializedAsync() => _m.LoadAsync();

    /// <summary>
    /// Rounds to at most two decimals and drops trailing zeros, in the current culture: 3.456 gives
    /// "3.46", 2.5 gives "2.5", 2.0 gives "2".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##");

    /// <summary>
    /// Gives "(s)" for unit "s" and nothing for an empty unit, so unitless parameters show no empty
    /// brackets.
    /// </summary>
    private static string UnitText(string unit) => unit.Length > 0 ? "(" + unit + ")" : "";

    /// <summary>
    /// Empty text when the model has no range for this study parameter; otherwise the localized
    /// template is filled with mean, min and max, each formatted by Num.
    /// </summary>
    private string RangeText(Guid studyParameterId)
    {
        var r = _m.RangeOf(studyParameterId);
        return r == null ? "" : Loc.F("plantime.take.range", Num(r.Mean), Num(r.Min), Num(r.Max));
    }

    /// <summary>
    /// The select always delivers a string, and the empty placeholder option fails to parse, so
    /// choosing it passes null and clears the study. The model task is returned so the binder
    /// awaits it and the re-render sees the loaded study.
    /// </summary>
    private Task SetStudy(string v)
        => _m.SetStudyAsync(Guid.TryParse(v, out var id) ? id : null);

    /// <summary>
    /// Same parsing as SetStudy: the empty placeholder value clears the section.
    /// </summary>
    private void SetSection(string v)
        => _m.SetSection(Guid.TryParse(v, out var id) ? id : null);

    /// <summary>
    /// When the model yields no result, nothing is raised and the dialog stays open. The Add button
    /// is also disabled while AddCount is 0.
    /// </summary>
    private Task Add()
    {
        var result = _m.Result();
        return result == null ? Task.CompletedTask : OnAdd.InvokeAsync(result);
    }

    /// <summary>
    /// Each top-level branch has its own fixed sequence number, so the diff treats different notes
    /// and sections as different content. Each helper opens a region, which gives it its own
    /// numbering that starts at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "sdd-modal-backdrop");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "sdd-modal plantime-take-dialog");
        b.AddAttribute(5, "role", "dialog");
        b.AddAttribute(6, "aria-modal", "true");
        b.AddAttribute(7, "aria-labelledby", "plantime-take-title");
        b.AddAttribute(8, Scope);
        b.OpenElement(9, "div");
        b.AddAttribute(10, "id", "plantime-take-title");
        b.AddAttribute(11, "class", "sdd-modal-title");
        b.AddAttribute(12, Scope);
        b.AddContent(13, Loc["plantime.take.title"]);
        b.CloseElement();

        // The order matters: a failed list load wins over loading, and Refs being null is read as
        // still loading. Only a loaded, non-empty list shows the picker.
        if (_m.ListFailed)
            Note(b, 14, "sdd-modal-text plantime-take-failed", Loc["plantime.take.loadFailed"]);
        else if (_m.Refs is null)
            Note(b, 15, "sdd-modal-text plantime-take-loading", Loc["plantime.take.loading"]);
        else if (_m.Refs.Count == 0)
            Note(b, 16, "sdd-modal-text", Loc["plantime.take.noStudies"]);
        else
        {
            StudyPicker(b, 17);

            // Only one of loading, gone or section picker shows under the study picker, which
            // stays visible so another study can be chosen.
            if (_m.LoadingStudy)
                Note(b, 18, "sdd-modal-text plantime-take-loading", Loc["plantime.take.loading"]);
            else if (_m.StudyGone)
                Note(b, 19, "sdd-modal-text plantime-take-gone", Loc["plantime.take.studyGone"]);
            else if (_m.Study is { } study)
                SectionPicker(b, 20, study);

            // Values and preview need both a section id and a loaded study; after StudyGone, Study
            // being null keeps them hidden.
            if (_m.SectionId.HasValue && _m.Study is not null)
            {
                ModeChoice(b, 21);
                Values(b, 22);
                if (_m.Candidates.Count == 0)
                    Note(b, 23, "sdd-modal-text plantime-take-empty", Loc["plantime.take.noReadings"]);
                else
                    Preview(b, 24);
            }
        }

        Actions(b, 25);
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// The region scopes sequence numbers 0 to 3 to this call, so several notes at different seq
    /// values never clash.
    /// </summary>
    private static void Note(RenderTreeBuilder b, int seq, string cls, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "p");
        b.AddAttribute(1, "class", cls);
        b.AddAttribute(2, Scope);
        b.AddContent(3, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// current is empty when no study is chosen, which selects the placeholder option.
    /// SetUpdatesAttributeName tells Blazor that onchange updates "value", so the rendered value
    /// follows the model and not a stale DOM value.
    /// </summary>
    private void StudyPicker(RenderTreeBuilder b, int seq)
    {
        var current = _m.StudyId?.ToString() ?? "";
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "plantime-field");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "span");
        b.AddAttribute(4, Scope);
        b.AddContent(5, Loc["plantime.take.study"]);
        b.CloseElement();
        b.AddMarkupContent(6, " ");
        b.OpenElement(7, "select");
        b.AddAttribute(8, "id", "plantime-take-study");
        b.AddAttribute(9, "class", "mma-input");
        b.AddAttribute(10, "value", BindConverter.FormatValue(current));
        b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, SetStudy, current));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(12, Scope);
        b.OpenElement(13, "option");
        b.AddAttribute(14, "value");
        b.AddAttribute(15, Scope);
        b.AddContent(16, Loc["plantime.take.studyPh"]);
        b.CloseElement();
        // Options come in the model's order. A study for the same task gets the marker text in its
        // label attribute, while the option content stays the plain name.
        foreach (var study in _m.Ordered)
        {
            b.OpenElement(17, "option");
            b.AddAttribute(18, "value", study.Id);
            b.AddAttribute(19, "label", _m.SameTask(study) ? study.Name + " · " + Loc["plantime.take.sameTask"] : study.Name);
            b.AddAttribute(20, Scope);
            b.AddContent(21, study.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Same binding pattern as StudyPicker, fed from the chosen study's sections.
    /// </summary>
    private void SectionPicker(RenderTreeBuilder b, int seq, Z2Analysis study)
    {
        var current = _m.SectionId?.ToString() ?? "";
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "plantime-field");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "span");
        b.AddAttribute(4, Scope);
        b.AddContent(5, Loc["plantime.take.section"]);
        b.CloseElement();
        b.AddMarkupContent(6, " ");
        b.OpenElement(7, "select");
        b.AddAttribute(8, "id", "plantime-take-section");
        b.AddAttribute(9, "class", "mma-input");
        b.AddAttribute(10, "value", BindConverter.FormatValue(current));
        b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, SetSection, current));
        b.SetUpdatesAttributeName("value");
        b.AddAttribute(12, Scope);
        b.OpenElement(13, "option");
        b.AddAttribute(14, "value");
        b.AddAttribute(15, Scope);
        b.AddContent(16, Loc["plantime.take.sectionPh"]);
        b.CloseElement();
        // Sections are sorted by their Order value on every render, not stored sorted.
        foreach (var section in study.Sections.OrderBy(s => s.Order))
        {
            b.OpenElement(17, "option");
            b.AddAttribute(18, "value", section.Id);
            b.AddAttribute(19, Scope);
            b.AddContent(20, section.Name);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Two radios share one name, so the browser lets only one be checked; false means per study
    /// and true means per cycle.
    /// </summary>
    private void ModeChoice(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "fieldset");
        b.AddAttribute(1, "class", "plantime-take-mode");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "legend");
        b.AddAttribute(4, Scope);
        b.AddContent(5, Loc["plantime.take.mode"]);
        b.CloseElement();
        b.AddMarkupContent(6, " ");
        ModeOption(b, 7, "plantime-take-mode-study", false, Loc["plantime.take.perStudy"]);
        b.AddMarkupContent(8, " ");
        ModeOption(b, 9, "plantime-take-mode-cycle", true, Loc["plantime.take.perCycle"]);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// checked is computed from the model on every render. The handler ignores the event arguments
    /// and sets the mode this option stands for.
    /// </summary>
    private void ModeOption(RenderTreeBuilder b, int seq, string id, bool perCycle, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, Scope);
        b.OpenElement(2, "input");
        b.AddAttribute(3, "type", "radio");
        b.AddAttribute(4, "id", id);
        b.AddAttribute(5, "name", "plantime-take-mode");
        b.AddAttribute(6, "checked", _m.PerCycle == perCycle);
        b.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => _m.SetMode(perCycle)));
        b.AddAttribute(8, Scope);
        b.CloseElement();
        b.AddContent(9, " ");
        b.AddContent(10, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Lists document parameters for which PlanTimePlanner.HasFormula is false, then study
    /// parameters the model could not match, each of which can be added as a new value.
    /// </summary>
    private void Values(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "plantime-take-values");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "mma-eyebrow");
        b.AddAttribute(5, Scope);
        b.AddContent(6, Loc["plantime.take.values"]);
        b.CloseElement();
        foreach (var parameter in Doc.Parameters.Where(x => !PlanTimePlanner.HasFormula(Doc, x.Id)))
            DocValue(b, 7, parameter);
        foreach (var parameter in _m.Unmatched)
            CreatedValue(b, 8, parameter);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A parameter matched from the study is locked, shown read-only with the matched class and an
    /// edit button. Unlock removes the lock so the value becomes editable.
    /// </summary>
    private void DocValue(RenderTreeBuilder b, int seq, PlanTimeParameter parameter)
    {
        var pid = parameter.Id;
        var locked = _m.IsLocked(pid);
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "plantime-field " + (locked ? "plantime-take-matched" : ""));
        b.AddAttribute(2, "data-take-value", pid);
        b.AddAttribute(3, Scope);
        b.OpenElement(4, "span");
        b.AddAttribute(5, Scope);
        b.AddContent(6, parameter.Name);
        b.AddContent(7, " ");
        b.AddContent(8, UnitText(parameter.Unit));
        b.CloseElement();
        b.AddMarkupContent(9, " ");
        // A missing entry in Values shows an empty cell. Edits are stored under the document
        // parameter id.
        NumberCell(b, 10, _m.Values.TryGetValue(pid, out var value) ? (double?)value : null, parameter.Name, locked, v => _m.SetValue(pid, v));
        // The "from study" note and the range appear only for matched parameters; unmatched
        // document parameters show just the input.
        if (_m.Matched.TryGetValue(pid, out var studyParameterId))
        {
            FromStudy(b, 11, studyParameterId);
            if (locked)
            {
                b.OpenElement(12, "button");
                b.AddAttribute(13, "type", "button");
                b.AddAttribute(14, "class", "mma-link plantime-take-edit");
                b.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _m.Unlock(pid)));
                b.AddAttribute(16, Scope);
                b.AddContent(17, Loc["plantime.take.edit"]);
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Values for parameters to be created are stored under the study parameter id, so the model's
    /// Values map holds both document and study parameter ids as keys.
    /// </summary>
    private void CreatedValue(RenderTreeBuilder b, int seq, Z2Parameter parameter)
    {
        var spid = parameter.Id;
        var create = _m.Create.Contains(spid);
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "plantime-take-created");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "label");
        b.AddAttribute(4, Scope);
        b.OpenElement(5, "input");
        b.AddAttribute(6, "type", "checkbox");
        b.AddAttribute(7, "class", "plantime-take-create");
        b.AddAttribute(8, "data-study-param", spid);
        b.AddAttribute(9, "checked", create);
        // Any value other than a boolean true, including null, counts as unchecked.
        b.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _m.SetCreate(spid, e.Value is bool on && on)));
        b.AddAttribute(11, Scope);
        b.CloseElement();
        b.AddContent(12, " ");
        b.AddContent(13, parameter.Name);
        b.AddContent(14, " ");
        b.AddContent(15, UnitText(parameter.Unit));
        b.AddMarkupContent(16, " — ");
        b.AddContent(17, Loc["plantime.take.create"]);
        b.CloseElement();
        // The value input and range note appear only while the create box is ticked; unticking
        // hides them on the next render.
        if (create)
        {
            b.OpenElement(18, "div");
            b.AddAttribute(19, "class", "plantime-field");
            b.AddAttribute(20, "data-take-value", spid);
            b.AddAttribute(21, Scope);
            // readOnly is null, so ReadOnly is not passed and the cell keeps its own default.
            NumberCell(b, 22, _m.Values.TryGetValue(spid, out var value) ? (double?)value : null, parameter.Name, null, v => _m.SetValue(spid, v));
            b.AddMarkupContent(23, " ");
            FromStudy(b, 24, spid);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// ReadOnly is passed only when readOnly has a value; otherwise the parameter is left unset.
    /// </summary>
    private void NumberCell(RenderTreeBuilder b, int seq, double? value, string label, bool? readOnly, Action<double?> changed)
    {
        b.OpenRegion(seq);
        b.OpenComponent<PlanTimeNumberCell>(0);
        b.AddComponentParameter(1, "Value", value);
        b.AddComponentParameter(2, "Label", label);
        if (readOnly.HasValue)
            b.AddComponentParameter(3, "ReadOnly", readOnly.Value);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<double?>(this, changed));
        b.CloseComponent();
        b.CloseRegion();
    }

    private void FromStudy(RenderTreeBuilder b, int seq, Guid studyParameterId)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", "plantime-take-note");
        b.AddAttribute(2, Scope);
        b.AddContent(3, Loc["plantime.take.fromStudy"]);
        b.AddContent(4, " ");
        b.AddContent(5, RangeText(studyParameterId));
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// The header is a cycle column in per-cycle mode only, then time in the document's display
    /// unit, then one column per model column. A trailing empty header sits above the duplicate
    /// flag cell.
    /// </summary>
    private void Preview(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "mma-eyebrow");
        b.AddAttribute(2, Scope);
        b.AddContent(3, Loc["plantime.take.preview"]);
        b.CloseElement();
        b.AddMarkupContent(4, " ");
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "plantime-scroll");
        b.AddAttribute(7, Scope);
        b.OpenElement(8, "table");
        b.AddAttribute(9, "class", "plantime-table plantime-take-preview");
        b.AddAttribute(10, Scope);
        b.OpenElement(11, "thead");
        b.AddAttribute(12, Scope);
        b.OpenElement(13, "tr");
        b.AddAttribute(14, Scope);
        if (_m.PerCycle)
        {
            b.OpenElement(15, "th");
            b.AddAttribute(16, Scope);
            b.AddContent(17, Loc["plantime.take.cycle"]);
            b.CloseElement();
        }
        b.OpenElement(18, "th");
        b.AddAttribute(19, Scope);
        b.AddContent(20, Loc.F("plantime.take.time", PlanTimeUnits.Short(Doc.Header.DisplayUnit)));
        b.CloseElement();
        foreach (var col in _m.Cols)
        {
            b.OpenElement(21, "th");
            b.AddAttribute(22, Scope);
            b.AddContent(23, col.Name);
            b.CloseElement();
        }
        // Raw markup, so the scope attribute has to be written into the string by hand.
        b.AddMarkupContent(24, "<th " + Scope + "></th>");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(25, " ");
        b.OpenElement(26, "tbody");
        b.AddAttribute(27, Scope);
        foreach (var row in _m.Candidates)
            PreviewRow(b, 28, row);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Rows the model reports as duplicates get the dup class and the "already" flag.
    /// </summary>
    private void PreviewRow(RenderTreeBuilder b, int seq, PlanTimeTakeOverCandidate row)
    {
        var dup = _m.IsDup(row);
        b.OpenRegion(seq);
        b.OpenElement(0, "tr");
        b.AddAttribute(1, "class", dup ? "plantime-take-dup" : "");
        b.AddAttribute(2, Scope);
        if (_m.PerCycle)
        {
            b.OpenElement(3, "td");
            b.AddAttribute(4, Scope);
            b.AddContent(5, row.Point.CycleNumber);
            b.CloseElement();
        }
        b.OpenElement(6, "td");
        b.AddAttribute(7, "class", "num-mono");
        b.AddAttribute(8, Scope);
        b.AddContent(9, PlanTimeUnits.Format(row.Point.Seconds, Doc.Header.DisplayUnit));
        b.CloseElement();
        foreach (var col in _m.Cols)
        {
            var pid = col.Key;
            b.OpenElement(10, "td");
            b.AddAttribute(11, "data-take-row-value", pid);
            b.AddAttribute(12, Scope);
            // Only per-cycle, non-duplicate rows get editable cells, written back through
            // SetRowValue. Otherwise the value is plain text, or empty when the row has none for
            // that column.
            if (_m.PerCycle && !dup)
                NumberCell(b, 13, row.Values.TryGetValue(pid, out var value) ? (double?)value : null, col.Name, null, v => _m.SetRowValue(row, pid, v));
            else
                b.AddContent(14, row.Values.TryGetValue(pid, out var shown) ? Num(shown) : "");
            b.CloseElement();
        }
        b.OpenElement(15, "td");
        b.AddAttribute(16, "class", "plantime-take-flag");
        b.AddAttribute(17, Scope);
        b.AddContent(18, dup ? Loc["plantime.take.already"] : "");
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Cancel only raises OnClose; closing is left to the parent. The Add button label shows the
    /// model's AddCount and is disabled when it is 0.
    /// </summary>
    private void Actions(RenderTreeBuilder b, int seq)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "sdd-modal-actions");
        b.AddAttribute(2, Scope);
        b.OpenElement(3, "button");
        b.AddAttribute(4, "type", "button");
        b.AddAttribute(5, "class", "mma-btn plantime-take-cancel");
        b.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        b.AddAttribute(7, Scope);
        b.AddContent(8, Loc["plantime.cancel"]);
        b.CloseElement();
        b.AddMarkupContent(9, " ");
        b.OpenElement(10, "button");
        b.AddAttribute(11, "type", "button");
        b.AddAttribute(12, "class", "mma-btn mma-btn-primary plantime-take-add");
        b.AddAttribute(13, "disabled", _m.AddCount == 0);
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        b.AddAttribute(15, Scope);
        b.AddContent(16, Loc.F("plantime.take.add", _m.AddCount));
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }
}
