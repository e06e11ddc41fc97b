using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// A set of independent checkboxes, one per bit, under a legend that is also the question.
/// </summary>
public class KimFlags : ComponentBase
{
    /// <summary>Key of the legend; each box's label is keyed "{KeyPrefix}.{bit}".</summary>
    [Parameter, EditorRequired] public string KeyPrefix { get; set; } = "";

    /// <summary>The field's bits, one for each numbered key "0", "1", ….</summary>
    [Parameter, EditorRequired] public int Count { get; set; }

    /// <summary>The ticked bits.</summary>
    [Parameter] public int Value { get; set; }

    /// <summary>Ticking or cancelling one.</summary>
    [Parameter] public EventCallback<(int Bit, bool On)> OnToggle { get; set; }

    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>The bits' own field, read from the key at the point of use.</summary>
    private string Field => KeyPrefix[(KeyPrefix.LastIndexOf('.') + 1)..];

    /// <summary>
    /// Sequence numbers stay fixed inside the loop so that every box reuses the same frame
    /// positions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "kim-flags");
        builder.AddAttribute(2, "data-field", Field);

        builder.OpenElement(3, "legend");
        builder.AddAttribute(4, "class", "kim-legend");
        builder.AddContent(5, Loc[KeyPrefix]);
        builder.CloseElement();

        for (var bit = 0; bit < Count; bit++)
        {
            // Copied per pass so the change handler keeps this box's bit rather than the loop's
            // final count.
            var index = bit;
            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "kim-flag");

            builder.OpenElement(8, "input");
            builder.AddAttribute(9, "type", "checkbox");
            builder.AddAttribute(10, "class", "mma-check");
            builder.AddAttribute(11, "data-bit", index);
            // Shift binds tighter than &, so this tests bit index; e.g. Value 5 ticks boxes 0 and
            // 2. Bits past 31 wrap, since an int shift uses only the low five bits.
            builder.AddAttribute(12, "checked", (Value & 1 << index) != 0);
            builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => OnToggle.InvokeAsync((index, e.Value is true))));
            builder.CloseElement();

            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "kim-flag-text");
            builder.AddContent(16, Loc[$"{KeyPrefix}.{index}"]);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
