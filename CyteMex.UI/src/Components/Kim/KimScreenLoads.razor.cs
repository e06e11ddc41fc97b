using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>The lifting/carrying loads &amp; frequencies table: 4 checkbox columns × 8 load
/// bands in a women's and a men's group; each ticked cell is reported through
/// <see cref="OnToggle"/>.</summary>
public class KimScreenLoads : ComponentBase
{
    /// <summary>Column field names (one per flag array), also the translation key suffixes.</summary>
    private static readonly string[] Fields =
    {
        "lhcLifting", "lhcLiftingFrequency", "lhcCarrying", "lhcCarryingFrequency",
    };

    /// <summary>Row labels: three women's load bands, then five men's.</summary>
    private static readonly string[] Loads =
    {
        "3-5kg", ">5-10kg", ">10-15kg",                    // women
        "3-5kg", ">5-10kg", ">10-15kg", ">15-20kg", ">20-25kg", // men
    };

    /// <summary>Per-row multipliers shown on the lifting frequency cells.</summary>
    private static readonly int[] LiftingTimes = { 150, 100, 50, 200, 150, 100, 50, 10 };
    /// <summary>Per-row multipliers shown on the carrying frequency cells.</summary>
    private static readonly int[] CarryingTimes = { 70, 60, 30, 100, 80, 60, 30, 10 };

    /// <summary>Index at which the men's block starts.</summary>
    private const int FirstMen = 3;

    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>The flag arrays for each column, read by the cells at render time.</summary>
    [Parameter, EditorRequired] public bool[] Lifting { get; set; } = Array.Empty<bool>();
    /// <summary>
    /// Each array is indexed by row, from 0 to 7: rows 0–2 are women, rows 3–7 are men.
    /// </summary>
    [Parameter, EditorRequired] public bool[] LiftingFrequency { get; set; } = Array.Empty<bool>();
    [Parameter, EditorRequired] public bool[] Carrying { get; set; } = Array.Empty<bool>();
    [Parameter, EditorRequired] public bool[] CarryingFrequency { get; set; } = Array.Empty<bool>();
    /// <summary>Raised when a cell is toggled, with the field name (<c>lhcLifting</c> etc), the
    /// row index and the new state.</summary>
    [Parameter] public EventCallback<(string Field, int Index, bool On)> OnToggle { get; set; }

    /// <summary>The array behind the named field.</summary>
    private bool[]? Values(string field) => field switch
    {
        "lhcLifting"            => Lifting,
        "lhcLiftingFrequency"   => LiftingFrequency,
        "lhcCarrying"           => Carrying,
        _                       => CarryingFrequency, // "lhcCarryingFrequency"
    };

    /// <summary>True if the field's nth flag is set (off when the array's short).</summary>
    private bool On(string field, int index)
    {
        var arr = Values(field);
        // A null or short array reads as unticked instead of throwing, so callers may pass fewer
        // than eight flags.
        return arr is not null && index < arr.Length && arr[index];
    }

    /// <summary>The multiplier label on a frequency cell. Null on the other columns.</summary>
    private static string? Times(string field, int index) => field switch
    {
        "lhcLiftingFrequency"  => $"{LiftingTimes[index]}x",
        "lhcCarryingFrequency" => $"{CarryingTimes[index]}x",
        _                      => null,
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-screen-loads");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "kim-screen-loads-table");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        builder.OpenElement(6, "th");
        builder.AddAttribute(7, "scope", "col");
        builder.AddContent(8, Loc["kim.screening.lhcTable.load"]);
        builder.CloseElement();
        foreach (var field in Fields)
        {
            builder.OpenElement(9, "th");
            builder.AddAttribute(10, "scope", "col");
            builder.AddContent(11, Loc["kim.screening." + field]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "tbody");
        // The frequency columns index LiftingTimes and CarryingTimes by this row, so both arrays
        // must be at least as long as Loads, or Times throws.
        for (var row = 0; row < Loads.Length; row++)
        {
            // This copy is needed because a for-loop variable is shared across iterations. Without
            // it, every onchange lambda would capture the final value, 8.
            var index = row;
            // A group header row goes before row 0 (women) and row FirstMen (men). FirstMen must
            // equal the number of women's bands in Loads.
            if (index == 0 || index == FirstMen)
            {
                builder.OpenElement(13, "tr");
                builder.AddAttribute(14, "class", "kim-screen-loads-group");
                builder.OpenElement(15, "th");
                // Five columns: the load label plus the four entries of Fields.
                builder.AddAttribute(16, "colspan", "5");
                builder.AddAttribute(17, "scope", "colgroup");
                builder.AddContent(18, Loc[index == 0 ? "kim.screening.lhcTable.women" : "kim.screening.lhcTable.men"]);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(19, "tr");
            builder.AddAttribute(20, "data-row", index);
            builder.OpenElement(21, "th");
            builder.AddAttribute(22, "scope", "row");
            // The load band text is shown as it is and is not translated.
            builder.AddContent(23, Loads[index]);
            builder.CloseElement();

            // A foreach variable is fresh in each iteration, so capturing field in the lambda
            // below is correct without a copy.
            foreach (var field in Fields)
            {
                var on = On(field, index);
                // This is only set on frequency columns. For example, row 3 (men 3-5kg) shows
                // "200x" under lifting frequency and "100x" under carrying frequency.
                var times = Times(field, index);
                builder.OpenElement(24, "td");
                builder.OpenElement(25, "label");
                builder.AddAttribute(26, "class", "kim-screen-load-cell");
                builder.OpenElement(27, "input");
                builder.AddAttribute(28, "type", "checkbox");
                builder.AddAttribute(29, "class", "mma-check");
                builder.AddAttribute(30, "data-field", field);
                builder.AddAttribute(31, "data-index", index);
                builder.AddAttribute(32, "checked", on);
                // Each cell has its own key per field and row, e.g. kim.screening.lhcLifting.4.
                builder.AddAttribute(33, "aria-label", Loc[$"kim.screening.{field}.{index}"]);
                builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => OnToggle.InvokeAsync((field, index, e.Value is bool value && value))));
                builder.CloseElement();
                if (times != null)
                {
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "kim-screen-load-times");
                    builder.AddContent(37, times);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
