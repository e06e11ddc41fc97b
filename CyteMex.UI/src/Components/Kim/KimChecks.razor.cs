/*
 * Renders a checkbox block as a fieldset with an optional legend. It has one label per index from
 * 0 to Count−1, optional headings inserted before chosen rows, and translated notes after the
 * rows. It keeps no state of its own. A change reports (index, checked) through OnToggle, and the
 * parent is expected to update Values and re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;
namespace CyteMex.UI.Components.Kim;

/// <summary>
/// A scanned sheet's checkbox block: a flat run of independent booleans over one
/// translated row each, under an optional legend. Row texts come from
/// "<KeyPrefix>.<index>", the block's field name from the prefix's last segment:
/// <c>kim.extra.thermal</c> → "thermal".
/// </summary>
public class KimChecks : ComponentBase
{
    [Parameter, EditorRequired] public string KeyPrefix { get; set; } = "";
    [Parameter, EditorRequired] public int Count { get; set; }
    [Parameter, EditorRequired] public bool[] Values { get; set; } = Array.Empty<bool>();
    [Parameter] public string? LegendKey { get; set; }
    /// <summary>Sub-heading over the row with index Before, unchecked and outside the count.</summary>
    [Parameter] public IReadOnlyList<KimChecksHeading> Headings { get; set; } = Array.Empty<KimChecksHeading>();
    /// <summary>Keys of the translated notes printed under the block, "<KeyPrefix>.<key>".</summary>
    [Parameter] public IReadOnlyList<string> Notes { get; set; } = Array.Empty<string>();
    [Parameter] public EventCallback<(int Index, bool On)> OnToggle { get; set; }
    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// Without a dot, LastIndexOf returns −1, so the slice starts at 0 and the whole prefix is
    /// used.
    /// </summary>
    private string Field => KeyPrefix[(KeyPrefix.LastIndexOf('.') + 1)..];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "fieldset");
        builder.AddAttribute(1, "class", "kim-checks");
        builder.AddAttribute(2, "data-field", Field);
        if (LegendKey != null)
        {
            builder.OpenElement(3, "legend");
            builder.AddAttribute(4, "class", "kim-legend");
            builder.AddContent(5, Loc[LegendKey]);
            builder.CloseElement();
        }
        // The row count comes from Count, not from Values. A shorter Values array leaves the extra
        // rows unchecked, and a longer one has its tail ignored.
        for (var i = 0; i < Count; i++)
        {
            // A copy is taken per pass so each onchange lambda keeps its own row number rather
            // than the loop variable.
            var index = i;
            var on = index < Values.Length && Values[index];
            // Every heading whose Before equals this index is rendered, so several can stack over
            // one row. A Before that is negative or not below Count is never shown.
            foreach (var heading in Headings.Where(h => h.Before == index))
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "kim-checks-heading");
                builder.AddContent(8, Loc[heading.Key]);
                builder.CloseElement();
            }
            builder.OpenElement(9, "label");
            builder.AddAttribute(10, "class", "kim-check");
            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "type", "checkbox");
            builder.AddAttribute(13, "class", "mma-check");
            builder.AddAttribute(14, "data-index", index);
            builder.AddAttribute(15, "checked", on);
            builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => OnToggle.InvokeAsync((index, e.Value is bool b && b))));
            builder.CloseElement();
            builder.AddMarkupContent(17, " ");
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "kim-check-text");
            builder.AddContent(20, Loc[$"{KeyPrefix}.{index}"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        foreach (var note in Notes)
        {
            builder.OpenElement(21, "p");
            builder.AddAttribute(22, "class", "kim-note");
            builder.AddContent(23, Loc[KeyPrefix + "." + note]);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
