/*
 * Renders one number input whose value is written and read in the invariant culture, so it always
 * uses a decimal point. The component keeps no state of its own: a change is parsed, cleaned in
 * Set and handed to ValueChanged, and the parent must pass the new Value back in.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CyteMex.UI.Components.PlanTime;

/// <summary>One editable number in the table, rendered as a plain number input,
/// which keeps keyboard navigation native.</summary>
public class PlanTimeNumberCell : ComponentBase
{
    [Parameter] public double? Value { get; set; }
    [Parameter] public EventCallback<double?> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public double? Min { get; set; }
    [Parameter] public double Step { get; set; } = 0.01;
    [Parameter] public string? Id { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "number");
        builder.AddAttribute(2, "class", "mma-input plantime-num");
        builder.AddAttribute(3, "id", Id);
        builder.AddAttribute(4, "aria-label", Label);
        builder.AddAttribute(5, "inputmode", "decimal");
        builder.AddAttribute(6, "readonly", ReadOnly);
        builder.AddAttribute(7, "step", Step.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(8, "min", Min?.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(9, "value", BindConverter.FormatValue(Value, CultureInfo.InvariantCulture));
        // The binder parses the typed text in the invariant culture; an empty box binds as null
        // for the nullable double.
        builder.AddAttribute(10, "onchange",
            EventCallback.Factory.CreateBinder<double?>(this, Set, Value, CultureInfo.InvariantCulture));
        // Tells the diff that onchange already updates the value attribute in the browser, so a
        // re-render that echoes the same Value is matched correctly.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    private Task Set(double? entered)
    {
        // Non-finite input becomes null. Adding 0.0 turns negative zero into positive zero, so an
        // entered -0 is stored and shown as 0 (-0.0 + 0.0 = 0.0).
        var value = entered is { } v && double.IsFinite(v) ? v + 0.0 : (double?)null; // NaN/∞ → empty
        return ValueChanged.InvokeAsync(value);
    }
}
