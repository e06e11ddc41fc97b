using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// A number put down in a KIM form, bound through <see cref="Value"/> and
/// <see cref="ValueChanged"/>. A zero shows as an empty field; what is entered is
/// rounded when <see cref="Integer"/> is set and clamped to <see cref="Min"/> and
/// <see cref="Max"/>.
/// </summary>
public class KimNumber : ComponentBase
{
    private const string Scope = "b-lu8ntzs0q8";

    [Inject] private LocService Loc { get; set; } = null!;
    [Parameter, EditorRequired] public string KeyPrefix { get; set; } = "";
    [Parameter] public double Value { get; set; }
    [Parameter] public EventCallback<double> ValueChanged { get; set; }
    [Parameter] public double Min { get; set; }
    /// <summary>A whole number.</summary>
    [Parameter] public bool Integer { get; set; }
    [Parameter] public double Max { get; set; } = double.MaxValue;
    [Parameter] public double Step { get; set; } = 1;
    /// <summary>The small note under the field, when the form has one to make about it.</summary>
    [Parameter] public string? NoteKey { get; set; }
    /// <summary>The field is marked as not answered.</summary>
    [Parameter] public bool Missing { get; set; }

    /// <summary>
    /// This is the text after the last dot: "a.b.weight" gives "weight". With no dot, LastIndexOf
    /// returns -1, so the whole key is used.
    /// </summary>
    private string Field =>
        KeyPrefix[(KeyPrefix.LastIndexOf('.') + 1)..];

    /// <summary>
    /// A zero shows as empty, so entering 0 clears the field.
    /// </summary>
    private double? Shown => Value == 0 ? null : Value;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-number " + (Missing ? "kim-missing" : ""));
        builder.AddAttribute(2, "data-field", Field);
        // A null value leaves the attribute out, and so does a null max.
        builder.AddAttribute(3, "data-missing", Missing ? "true" : null);
        builder.AddAttribute(4, Scope);

        builder.OpenElement(5, "label");
        builder.AddAttribute(6, "class", "kim-field");
        builder.AddAttribute(7, Scope);

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "kim-legend");
        builder.AddAttribute(10, Scope);
        builder.AddContent(11, Loc[KeyPrefix]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n        ");

        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "type", "number");
        builder.AddAttribute(15, "class", "mma-input");
        builder.AddAttribute(16, "inputmode", Integer ? "numeric" : "decimal");
        // These use invariant culture because number inputs only accept a '.' decimal point.
        builder.AddAttribute(17, "min", Min.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(18, "max", Max == double.MaxValue ? null : Max.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(19, "step", Step.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(20, "value", BindConverter.FormatValue(Shown, CultureInfo.InvariantCulture));
        builder.AddAttribute(21, "onchange",
            EventCallback.Factory.CreateBinder<double?>(this, Set, Shown, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(22, Scope);
        builder.CloseElement();

        builder.CloseElement();

        if (NoteKey != null)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "kim-note");
            builder.AddAttribute(25, Scope);
            builder.AddContent(26, Loc[NoteKey]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // `double?`, clamped — an emptied field reads as zero.
    private Task Set(double? entered)
    {
        // Null, NaN and infinities all become 0. With Min 1, an emptied field therefore comes back
        // as 1.
        var n = entered is { } v && double.IsFinite(v) ? v : 0;
        // Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3, where the default would
        // give 2.
        if (Integer) n = Math.Round(n, MidpointRounding.AwayFromZero);
        // Clamping runs after rounding, so with Max 10 an entry of 10.6 rounds to 11 and then
        // becomes 10. Math.Clamp throws if Min exceeds Max.
        n = Math.Clamp(n, Min, Max);
        // Rounding -0.3 gives -0, which a Min of 0 lets through because -0 is not below 0.
        return ValueChanged.InvokeAsync(n + 0); // `+ 0` folds -0 to 0
    }
}
