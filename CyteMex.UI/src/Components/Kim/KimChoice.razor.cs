/*
 * Renders a single-choice fieldset with one button per option. Each button shows a picture, a
 * translated text, or both. The selection is controlled by the parent: clicks only raise
 * ValueChanged, and the highlight follows the Value passed back in. Missing adds a CSS class and a
 * data attribute to the fieldset so the field can be flagged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Services;
namespace CyteMex.UI.Components.Kim;

/// <summary>
/// A translated choice over an ordered set of options whose keys run "<KeyPrefix>.<index>"
/// next to the legend "<KeyPrefix>". With ImageSrc the options become pictures addressed
/// by index; ShowText keeps the words, ShowText=false leaves only the pictures.
/// </summary>
public class KimChoice : ComponentBase
{
    [Parameter, EditorRequired] public string KeyPrefix { get; set; } = "";
    [Parameter, EditorRequired] public int Count { get; set; }
    /// <summary>The chosen index, -1 for none.</summary>
    [Parameter] public int Value { get; set; } = -1;
    [Parameter] public EventCallback<int> ValueChanged { get; set; }
    /// <summary>Another click on the chosen option clears it.</summary>
    [Parameter] public bool AllowNone { get; set; } = true;
    [Parameter] public Func<int, string?>? ImageSrc { get; set; }
    [Parameter] public bool Missing { get; set; }
    [Parameter] public bool ShowText { get; set; } = true;
    [Parameter] public IReadOnlyList<string> Notes { get; set; } = Array.Empty<string>();
    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// With no dot in KeyPrefix, LastIndexOf gives −1, so the whole prefix becomes the field name.
    /// </summary>
    private string Field => KeyPrefix[(KeyPrefix.LastIndexOf('.') + 1)..];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "kim-choice " + (Missing ? "kim-missing" : ""));
        builder.AddAttribute(2, "data-field", Field);
        // A null value makes Blazor leave the attribute out, so data-missing appears only when the
        // field is missing.
        builder.AddAttribute(3, "data-missing", Missing ? "true" : null);

        builder.OpenElement(4, "legend");
        builder.AddAttribute(5, "class", "kim-legend");
        builder.AddContent(6, Loc[KeyPrefix]);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        // The pictures-only layout class is added only when images exist and the text is hidden.
        builder.AddAttribute(8, "class", "kim-options " + (ImageSrc != null && !ShowText ? "kim-options-pictures" : ""));
        for (var i = 0; i < Count; i++)
        {
            var index = i;
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "kim-option " + (Value == index ? "selected" : ""));
            builder.AddAttribute(12, "data-value", index);
            builder.AddAttribute(13, "aria-pressed", Value == index ? "true" : "false");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(index)));
            if (ImageSrc != null)
            {
                builder.OpenElement(15, "img");
                builder.AddAttribute(16, "class", "kim-option-img");
                // ImageSrc is called with the zero-based option index for both src and srcset.
                builder.AddAttribute(17, "src", ImageSrc(index));
                builder.AddAttribute(18, "srcset", ImageSrc(index) + " 2x");
                // When the text is visible the alt is left empty. Otherwise it is built from the
                // legend and a one-based number, so index 0 is announced as picture 1.
                builder.AddAttribute(19, "alt", ShowText ? "" : Loc.F("kim.input.pictureAlt", Loc[KeyPrefix], index + 1));
                builder.CloseElement();
            }
            if (ShowText)
            {
                builder.OpenElement(20, "span");
                builder.AddAttribute(21, "class", "kim-option-text");
                builder.AddContent(22, Loc[$"{KeyPrefix}.{index}"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        foreach (var note in Notes)
        {
            builder.OpenElement(23, "p");
            builder.AddAttribute(24, "class", "kim-note");
            builder.AddContent(25, Loc[KeyPrefix + "." + note]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Clicking a new option reports its index. Clicking the chosen one reports −1 when AllowNone
    /// is set and nothing otherwise. For example, with Value 2 and AllowNone true, clicking 2 sends
    /// −1, and clicking 0 sends 0.
    /// </summary>
    private Task Pick(int index) => Value != index ? ValueChanged.InvokeAsync(index)
        : AllowNone ? ValueChanged.InvokeAsync(-1) : Task.CompletedTask;
}
