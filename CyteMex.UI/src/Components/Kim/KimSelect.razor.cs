using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>A labelled KIM dropdown over a code list – a "none" option (-1) first, then the
/// options 0..<see cref="Count"/>-1 labelled by the <c>{KeyPrefix}.{code}</c> translation keys.
/// An editorial note (under the select) when given.</summary>
public class KimSelect : ComponentBase
{
    [Parameter, EditorRequired] public string KeyPrefix { get; set; } = "";
    [Parameter, EditorRequired] public int Count { get; set; }
    /// <summary>
    /// -1 means nothing chosen and matches the value of the leading "none" option.
    /// </summary>
    [Parameter] public int Value { get; set; } = -1;
    [Parameter] public EventCallback<int> ValueChanged { get; set; }
    /// <summary>Optional key of a short note printed under the dropdown.</summary>
    [Parameter] public string? NoteKey { get; set; }
    /// <summary>Marks the field as missing (the <c>kim-missing</c> class and the
    /// <c>data-missing</c> attribute).</summary>
    [Parameter] public bool Missing { get; set; }
    /// <summary>The field key – the last segment of <see cref="KeyPrefix"/> (input.distance →
    /// distance).</summary>
    private string Field => KeyPrefix[(KeyPrefix.LastIndexOf('.') + 1)..];

    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// CreateBinder below parses the option's string value back into an int before it gets here.
    /// </summary>
    private Task Set(int value) => ValueChanged.InvokeAsync(value);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Without a dot in KeyPrefix, LastIndexOf returns -1, so Field is the whole prefix.
        builder.AddAttribute(1, "class", "kim-select " + (Missing ? "kim-missing" : ""));
        builder.AddAttribute(2, "data-field", Field);
        // A null value omits the attribute, so data-missing appears only while Missing is set.
        builder.AddAttribute(3, "data-missing", Missing ? "true" : null);

        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "class", "kim-field");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "kim-legend");
        builder.AddContent(8, Loc[KeyPrefix]);
        builder.CloseElement();

        builder.OpenElement(9, "select");
        builder.AddAttribute(10, "class", "mma-input");
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Value));
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, Set, Value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(13, "option");
        builder.AddAttribute(14, "value", "-1");
        builder.AddContent(15, Loc["kim.input.none"]);
        builder.CloseElement();
        // A Count of zero or less leaves only the "none" option.
        for (var code = 0; code < Count; code++)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", code);
            // Option labels come from KeyPrefix plus the code, e.g. kim.input.distance.2.
            builder.AddContent(18, Loc[$"{KeyPrefix}.{code}"]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (NoteKey != null)
        {
            builder.OpenElement(19, "p");
            builder.AddAttribute(20, "class", "kim-note");
            builder.AddContent(21, Loc[NoteKey]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
