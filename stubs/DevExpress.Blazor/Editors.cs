// Stands in for the DevExpress Blazor components that this program uses: text, number, check and time inputs.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevExpress.Blazor;

internal static class Editors
{
    /// <summary>Tells an enclosing form (the grid's edit form) that the bound field changed, so its validators run.</summary>
    internal static void Notify<T>(EditContext? context, Expression<Func<T>>? field)
    {
        if (context != null && field != null)
            context.NotifyFieldChanged(FieldIdentifier.Create(field));
    }
}

public class DxTextBox : ComponentBase
{
    [CascadingParameter] private EditContext? EditContext { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public EventCallback<string> TextChanged { get; set; }
    [Parameter] public Expression<Func<string>>? TextExpression { get; set; }
    /// <summary>Unset: the text is reported when the input loses focus; OnInput: on every keystroke.</summary>
    [Parameter] public BindValueMode? BindValueMode { get; set; }
    [Parameter] public string? NullText { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? Attributes { get; set; }

    private async Task ChangedAsync(ChangeEventArgs e)
    {
        Text = e.Value?.ToString() ?? "";
        await TextChanged.InvokeAsync(Text);
        Editors.Notify(EditContext, TextExpression);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddMultipleAttributes(1, Attributes);
        builder.AddAttribute(2, "type", "text");
        builder.AddAttribute(3, "class", ("textbox " + CssClass).Trim());
        builder.AddAttribute(4, "placeholder", NullText);
        builder.AddAttribute(5, "value", Text);
        builder.AddAttribute(6, BindValueMode == DevExpress.Blazor.BindValueMode.OnInput ? "oninput" : "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
        builder.CloseElement();
    }
}

/// <summary>A number input that keeps its value within <see cref="MinValue"/> and <see cref="MaxValue"/>.</summary>
public class DxSpinEdit<T> : ComponentBase where T : struct, IComparable<T>
{
    [CascadingParameter] private EditContext? EditContext { get; set; }
    [Parameter] public T Value { get; set; }
    [Parameter] public EventCallback<T> ValueChanged { get; set; }
    [Parameter] public Expression<Func<T>>? ValueExpression { get; set; }
    [Parameter] public T? MinValue { get; set; }
    [Parameter] public T? MaxValue { get; set; }
    [Parameter] public T? Increment { get; set; }
    [Parameter] public string? CssClass { get; set; }

    private static string? Format(T? v) => v == null ? null : Convert.ToString(v.Value, CultureInfo.InvariantCulture);

    private async Task ChangedAsync(ChangeEventArgs e)
    {
        T value;
        try { value = (T)Convert.ChangeType(e.Value?.ToString() ?? "", typeof(T), CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or OverflowException) { StateHasChanged(); return; }
        if (MinValue is { } min && value.CompareTo(min) < 0) value = min;
        if (MaxValue is { } max && value.CompareTo(max) > 0) value = max;
        Value = value;
        await ValueChanged.InvokeAsync(value);
        Editors.Notify(EditContext, ValueExpression);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "number");
        builder.AddAttribute(2, "class", ("spinedit " + CssClass).Trim());
        builder.AddAttribute(3, "min", Format(MinValue));
        builder.AddAttribute(4, "max", Format(MaxValue));
        builder.AddAttribute(5, "step", Format(Increment) ?? "any");
        builder.AddAttribute(6, "value", Format(Value));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
        builder.CloseElement();
    }
}

public class DxCheckBox<T> : ComponentBase
{
    [CascadingParameter] private EditContext? EditContext { get; set; }
    /// <summary>
    /// Checked maps only to true and false in this stub. DevExpress's DxCheckBox can also map other
    /// values of T through ValueChecked and ValueUnchecked, which this stub lacks.
    /// </summary>
    [Parameter] public T? Checked { get; set; }
    [Parameter] public EventCallback<T> CheckedChanged { get; set; }
    [Parameter] public Expression<Func<T>>? CheckedExpression { get; set; }
    [Parameter] public CheckType? CheckType { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private async Task ChangedAsync(ChangeEventArgs e)
    {
        Checked = (T)(object)(e.Value is true);
        await CheckedChanged.InvokeAsync(Checked);
        Editors.Notify(EditContext, CheckedExpression);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", CheckType == DevExpress.Blazor.CheckType.Switch ? "checkbox switch" : "checkbox");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", Checked is true);
        builder.AddAttribute(5, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
        builder.CloseElement();
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>A time-of-day input; the chosen time replaces the clock part of <see cref="Time"/>.</summary>
public class DxTimeEdit<T> : ComponentBase
{
    [CascadingParameter] private EditContext? EditContext { get; set; }
    /// <summary>
    /// This stub handles a Time of DateTime or DateTime?. DevExpress's DxTimeEdit also takes
    /// TimeSpan, for which this stub shows no value.
    /// </summary>
    [Parameter] public T? Time { get; set; }
    [Parameter] public EventCallback<T> TimeChanged { get; set; }
    [Parameter] public Expression<Func<T>>? TimeExpression { get; set; }
    /// <summary>
    /// DisplayFormat, Mask and ShowSpinButtons are never read here: the value always goes to and
    /// from the browser's time input as HH:mm:ss. DevExpress applies the format and the mask, and
    /// draws spin buttons when asked.
    /// </summary>
    [Parameter] public string? DisplayFormat { get; set; }
    [Parameter] public string? NullText { get; set; }
    [Parameter] public string? Mask { get; set; }
    [Parameter] public bool ShowSpinButtons { get; set; }

    private async Task ChangedAsync(ChangeEventArgs e)
    {
        if (!TimeSpan.TryParse(e.Value?.ToString(), CultureInfo.InvariantCulture, out var clock))
            return;
        Time = (T)(object)(((Time as DateTime?) ?? default).Date + clock);
        await TimeChanged.InvokeAsync(Time);
        Editors.Notify(EditContext, TimeExpression);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "time");
        builder.AddAttribute(2, "step", "1");
        builder.AddAttribute(3, "class", "timeedit");
        builder.AddAttribute(4, "placeholder", NullText);
        builder.AddAttribute(5, "value", (Time as DateTime?)?.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ChangedAsync));
        builder.CloseElement();
    }
}
