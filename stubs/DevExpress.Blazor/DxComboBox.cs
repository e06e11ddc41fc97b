// Stands in for the DevExpress Blazor components that this program uses: the combo box, as a select (or a text input with a list).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevExpress.Blazor;

/// <summary>
/// Lists <see cref="Data"/> by <see cref="TextFieldName"/> and reports the chosen item's <see cref="ValueFieldName"/>
/// (the item itself without one). With <see cref="AllowUserInput"/> the text can also be typed freely.
/// </summary>
public class DxComboBox<TData, TValue> : ComponentBase
{
    [CascadingParameter] private EditContext? EditContext { get; set; }
    [Parameter] public IEnumerable<TData>? Data { get; set; }
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public Expression<Func<TValue>>? ValueExpression { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public EventCallback<string> TextChanged { get; set; }
    [Parameter] public Expression<Func<string>>? TextExpression { get; set; }
    [Parameter] public string? TextFieldName { get; set; }
    [Parameter] public string? ValueFieldName { get; set; }
    [Parameter] public string? NullText { get; set; }
    [Parameter] public bool AllowUserInput { get; set; }
    /// <summary>
    /// No clear button is drawn in this stub; DevExpress shows one in the editor, while here only
    /// the empty option of the select stands in for it.
    /// </summary>
    [Parameter] public DataEditorClearButtonDisplayMode ClearButtonDisplayMode { get; set; }
    /// <summary>
    /// This stub ignores SearchMode, DropDownCssClass and ValidationEnabled; in DevExpress,
    /// SearchMode can filter the list as the user types.
    /// </summary>
    [Parameter] public ListSearchMode SearchMode { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? DropDownCssClass { get; set; }
    [Parameter] public bool? ValidationEnabled { get; set; }

    private readonly string _listId = "combo-" + Guid.NewGuid().ToString("N");

    private string TextOf(TData item) =>
        (TextFieldName == null ? item : DxGrid.FieldValue(item, TextFieldName))?.ToString() ?? "";

    private TValue ValueOf(TData item) =>
        ValueFieldName == null ? (TValue)(object)item! : (TValue)DxGrid.FieldValue(item, ValueFieldName)!;

    private async Task SelectAsync(TData? item, bool found)
    {
        Value = found ? ValueOf(item!) : default;
        await ValueChanged.InvokeAsync(Value);
        Editors.Notify(EditContext, ValueExpression);
        if (found || !AllowUserInput)
        {
            Text = found ? TextOf(item!) : null;
            await TextChanged.InvokeAsync(Text);
            Editors.Notify(EditContext, TextExpression);
        }
    }

    private async Task TypedAsync(string text)
    {
        var items = (Data ?? Enumerable.Empty<TData>()).ToList();
        var match = items.FindIndex(i => TextOf(i) == text);
        if (match >= 0)
        {
            await SelectAsync(items[match], true);
            return;
        }
        Text = text;
        await TextChanged.InvokeAsync(text);
        Editors.Notify(EditContext, TextExpression);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var items = (Data ?? Enumerable.Empty<TData>()).ToList();
        var selected = items.FindIndex(i => EqualityComparer<TValue>.Default.Equals(ValueOf(i), Value!));
        if (AllowUserInput)
        {
            builder.OpenElement(0, "input");
            builder.AddAttribute(1, "class", ("combo " + CssClass).Trim());
            builder.AddAttribute(2, "list", _listId);
            builder.AddAttribute(3, "placeholder", NullText);
            builder.AddAttribute(4, "value", Text ?? (selected >= 0 ? TextOf(items[selected]) : ""));
            builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => TypedAsync(e.Value?.ToString() ?? "")));
            builder.CloseElement();
            builder.OpenElement(6, "datalist");
            builder.AddAttribute(7, "id", _listId);
            foreach (var item in items)
            {
                builder.OpenElement(8, "option");
                builder.AddAttribute(9, "value", TextOf(item));
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }
        builder.OpenElement(10, "select");
        builder.AddAttribute(11, "class", ("combo " + CssClass).Trim());
        builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            int.TryParse(e.Value?.ToString(), out var i) && i >= 0 && i < items.Count ? SelectAsync(items[i], true) : SelectAsync(default, false)));
        // The empty choice shows the null text; it stays offered while the value may be cleared.
        if (selected < 0 || ClearButtonDisplayMode != DataEditorClearButtonDisplayMode.Never)
        {
            builder.OpenElement(13, "option");
            builder.AddAttribute(14, "value", "");
            builder.AddAttribute(15, "selected", selected < 0);
            builder.AddContent(16, NullText);
            builder.CloseElement();
        }
        for (int i = 0; i < items.Count; i++)
        {
            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", i.ToString());
            builder.AddAttribute(19, "selected", i == selected);
            builder.AddContent(20, TextOf(items[i]));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
