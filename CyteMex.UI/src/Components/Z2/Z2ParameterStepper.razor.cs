/*
 * Renders a numeric stepper for one Z2Parameter: a label, a minus button, a number input and a
 * plus button inside one span. The number shown is Value or, when Value is null, Running. None of
 * the controls store a value. Each raises ValueChanged with a new number and relies on the parent
 * to pass it back as Value.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Z2;
using System.Globalization;

namespace CyteMex.UI.Components.Z2;

public class Z2ParameterStepper : ComponentBase
{
    /// <summary>
    /// Blazor CSS isolation selectors match this attribute, so each element carries it as an empty
    /// attribute.
    /// </summary>
    private const string CssScope = "b-qo04zv8x4e";

    [Parameter, EditorRequired] public Z2Parameter Parameter { get; set; } = new();
    [Parameter] public double? Value { get; set; }        // null => running live value
    [Parameter] public double Running { get; set; }       // shown while Value is null
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<double> ValueChanged { get; set; }

    private double Shown => Value ?? Running;
    private string Label => Z2ParameterLabel.Full(Parameter);

    /// <summary>
    /// Starts from the shown value, so with Value null and Running 3.7, pressing minus emits 2.7.
    /// </summary>
    private Task Step(int d) => ValueChanged.InvokeAsync(Shown + d);

    private Task OnInput(ChangeEventArgs e)
    {
        // Invariant parsing with NumberStyles.Float accepts "1e3" as 1000 but rejects "1,5".
        // Failed parses, NaN and infinities raise no callback.
        if (!double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            || !double.IsFinite(v)) return Task.CompletedTask;
        return ValueChanged.InvokeAsync(v);
    }

    /// <summary>
    /// Sequence numbers are constants so Blazor's diff can match elements across renders. The
    /// markup strings keep whitespace between the inline controls.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "z2-param");
        builder.AddAttribute(2, "data-param", Parameter.Id);
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "z2-param-label");
        builder.AddAttribute(6, CssScope);
        builder.AddContent(7, Label);
        builder.CloseElement();
        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "mma-btn z2-param-minus");
        // A false boolean makes Blazor omit the attribute, which re-enables the button.
        builder.AddAttribute(12, "disabled", Disabled);
        builder.AddAttribute(13, "aria-label", "−");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Step(-1)));
        builder.AddAttribute(15, CssScope);
        builder.AddContent(16, "−");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n    ");

        // The extra class marks a value taken from Running rather than from an explicit Value.
        var inputClass = "mma-input num-mono z2-param-input " + (Value.HasValue ? "" : "z2-param-running");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "number");
        builder.AddAttribute(20, "step", "any");
        builder.AddAttribute(21, "inputmode", "decimal");
        builder.AddAttribute(22, "class", inputClass);
        // Shows at most two decimals, so 2.346 displays as "2.35" and 4.0 as "4". Step still adds
        // to the unrounded value.
        builder.AddAttribute(23, "value", Shown.ToString("0.##", CultureInfo.InvariantCulture));
        builder.AddAttribute(24, "disabled", Disabled);
        // onchange fires once the edit is committed, not on every keystroke.
        builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(26, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n    ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "mma-btn z2-param-plus");
        builder.AddAttribute(31, "disabled", Disabled);
        builder.AddAttribute(32, "aria-label", "+");
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Step(1)));
        builder.AddAttribute(34, CssScope);
        builder.AddContent(35, "+");
        builder.CloseElement();

        builder.CloseElement();
    }
}
