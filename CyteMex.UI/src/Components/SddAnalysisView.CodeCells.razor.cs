/*
 * Supplies the cell display and edit templates for a DevExpress grid of SddEventRow items, plus
 * helpers for row selection, dimension selection and menu actions. Every template reads its row
 * from the grid context: DataItem in display templates and EditModel in edit templates. Start rows
 * render a locked span in place of an editor. The five code-column editors share RenderCodeEditor,
 * and each passes its own setter and getter for the matching Code property. The time cell reads
 * _timeInvalidRowId to decide where the warning icon goes.
 */
using System.Linq.Expressions;
using System.Net.Http.Json;
using DevExpress.Blazor;
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using QRCoder;

namespace CyteMex.UI.Components;

public partial class SddAnalysisView : ComponentBase, IDisposable
{
    /// <summary>
    /// Each system's column gets its own template, and the systemId captured here travels with the
    /// row id to OnExclusiveChangedIn whenever the checkbox changes.
    /// </summary>
    private RenderFragment<GridDataColumnCellDisplayTemplateContext> ExclusiveCellTemplate(Guid systemId) => context => builder =>
    {
        var row = (SddEventRow)context.DataItem;
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "checkbox");
        builder.AddAttribute(2, "class", "sdd-excl-check");
        builder.AddAttribute(3, "checked", row.Exclusive);
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ce => OnExclusiveChangedIn(systemId, row.Id, ce)));
        // Click and mousedown are stopped at the checkbox, so toggling it does not also reach the
        // grid's own handlers for the row.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        builder.AddEventStopPropagationAttribute(6, "onmousedown", true);
        builder.CloseElement();
    };

    /// <summary>
    /// The display content comes from CodeCell for the dimension this column was built with.
    /// </summary>
    private RenderFragment<GridDataColumnCellDisplayTemplateContext> CodeDisplayTemplate(CategoryDimension dim) => context => builder =>
    {
        builder.AddContent(0, CodeCell((SddEventRow)context.DataItem, dim));
    };

    private RenderFragment<GridDataColumnCellEditTemplateContext> CodeMEditTemplate => context => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        // The setter writes the chosen code back into the edit model, and the getter expression
        // tells the combo box which property it is bound to.
        RenderCodeEditor(builder, row, CategoryDimension.M, row.CodeM, value => row.CodeM = value, () => row.CodeM);
    };

    private RenderFragment<GridDataColumnCellEditTemplateContext> CodeBEditTemplate => context => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        RenderCodeEditor(builder, row, CategoryDimension.B, row.CodeB, value => row.CodeB = value, () => row.CodeB);
    };

    private RenderFragment<GridDataColumnCellEditTemplateContext> CodeAEditTemplate => context => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        RenderCodeEditor(builder, row, CategoryDimension.A, row.CodeA, value => row.CodeA = value, () => row.CodeA);
    };

    private RenderFragment<GridDataColumnCellEditTemplateContext> CodeVEditTemplate => context => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        RenderCodeEditor(builder, row, CategoryDimension.V, row.CodeV, value => row.CodeV = value, () => row.CodeV);
    };

    private RenderFragment<GridDataColumnCellEditTemplateContext> CodeCustomEditTemplate => context => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        RenderCodeEditor(builder, row, CategoryDimension.Custom, row.CodeCustom, value => row.CodeCustom = value, () => row.CodeCustom);
    };

    /// <summary>
    /// Start rows get an empty locked span and no editor. Sequence number 0 is used only by that
    /// branch and 1 to 10 only by the combo box, so the two branches never share a sequence number.
    /// </summary>
    private void RenderCodeEditor(RenderTreeBuilder builder, SddEventRow row, CategoryDimension dim, string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        if (row.IsStart)
        {
            builder.AddMarkupContent(0, "<span class=\"sdd-locked-cell\"></span>");
            return;
        }

        builder.OpenComponent<DxComboBox<string, string>>(1);
        // The choices come from CodesFor for the column's dimension, and AutoSearch lets the user
        // narrow them by typing.
        builder.AddComponentParameter(2, "Data", CodesFor(dim));
        builder.AddComponentParameter(3, "NullText", "—");
        // With the Auto clear button the user can empty the value, and the empty value is then
        // shown as the NullText dash.
        builder.AddComponentParameter(4, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(5, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(6, "CssClass", "sdd-edit-center");
        builder.AddComponentParameter(7, "DropDownCssClass", "sdd-drop-center");
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(10, "ValueExpression", valueExpression);
        builder.CloseComponent();
    }

    private RenderFragment<GridDataColumnCellDisplayTemplateContext> TimeCellTemplate => context => builder =>
    {
        // This is an "as" cast, so row can be null here. The null check further down covers that
        // case before row.Id is read.
        var row = context.DataItem as SddEventRow;
        // Only the newest row gets the restamp class and tooltip, but both branches show the same
        // context.Value text.
        if (IsNewestRow(row))
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "sdd-restamp-btn num-mono");
            builder.AddAttribute(2, "title", Loc["sdd.restamp"]);
            builder.AddContent(3, context.Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "num-mono");
            builder.AddContent(6, context.Value);
            builder.CloseElement();
        }

        // The icon appears only when an invalid row id is set and it equals this row's id. The
        // tooltip shows TimeOrderMessage.
        if (_timeInvalidRowId is Guid invalidId && row != null && row.Id == invalidId)
        {
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "sdd-invalid-icon");
            builder.AddAttribute(9, "title", TimeOrderMessage);
            builder.AddContent(10, "!");
            builder.CloseElement();
        }
    };

    /// <summary>The start row shows the fixed START label, as the event cards and the Systems tab do.</summary>
    private RenderFragment<GridDataColumnCellDisplayTemplateContext> ActivityCellTemplate => context => builder =>
    {
        var row = (SddEventRow)context.DataItem;
        if (row.IsStart)
            builder.AddMarkupContent(0, "<span class=\"sdd-locked-cell\">START</span>");
        else
            builder.AddContent(1, row.ActivityName);
    };

    /// <summary>
    /// The activity column binds through Text and TextChanged with AllowUserInput set, so a typed
    /// name that is not in _activityNames is kept as the row's ActivityName.
    /// </summary>
    private RenderFragment<GridDataColumnCellEditTemplateContext> ActivityEditTemplate => context => builder =>
    {
        var row = (SddEventRow)context.EditModel;
        if (row.IsStart)
        {
            builder.AddMarkupContent(0, "<span class=\"sdd-locked-cell\">START</span>");
            return;
        }

        builder.OpenComponent<DxComboBox<string, string>>(1);
        builder.AddComponentParameter(2, "Data", (IEnumerable<string>)_activityNames);
        builder.AddComponentParameter(3, "AllowUserInput", true);
        builder.AddComponentParameter(4, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(5, "NullText", Loc["sdd.noAct"]);
        builder.AddComponentParameter(6, "Text", row.ActivityName);
        builder.AddComponentParameter(7, "TextChanged", EventCallback.Factory.Create<string>(this, value => row.ActivityName = value));
        builder.AddComponentParameter(8, "TextExpression", (Expression<Func<string>>)(() => row.ActivityName));
        builder.CloseComponent();
    };

    /// <summary>
    /// The index is stored first, so Refresh runs with the new selection.
    /// </summary>
    private void SelectRow(int index)
    {
        _selectedIndex = index;
        Refresh();
    }

    /// <summary>
    /// The dimension is stored first, so Refresh runs with the new dimension.
    /// </summary>
    private void SelectDimension(CategoryDimension dim)
    {
        _selectedDim = dim;
        Refresh();
    }

    /// <summary>
    /// The action and StateHasChanged run together through InvokeAsync, so the component re-renders
    /// right after the action. The returned task is discarded, so the caller does not wait for the
    /// action.
    /// </summary>
    private void RunMenuAction(Action action)
    {
        InvokeAsync(() =>
        {
            action();
            StateHasChanged();
        });
    }
}
