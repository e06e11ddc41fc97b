/*
 * Renders the editing form for a KimBp value as one block: a duration number, three posture grids,
 * two condition grids, and a line of column totals. The component never changes Value itself.
 * Every input raises OnEdit with an Action<KimBp>, and the parent applies that action to its own
 * instance and passes the result back in as Value. Missing holds the field names to flag.
 * "DurationMin" marks the number input, and "Back" marks all three posture grids together.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Soltelix.Core.Kim;
using CyteMex.UI.Services;
namespace CyteMex.UI.Components.Kim;

public class KimBpForm : ComponentBase
{
    [Parameter, EditorRequired]
    public KimBp Value { get; set; } = null!;
    [Parameter] public EventCallback<Action<KimBp>> OnEdit { get; set; }
    [Inject] private LocService Loc { get; set; } = null!;
    [Parameter] public IReadOnlyList<string> Missing { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Only the "Back" name is checked, yet the result is passed to the Back, Shoulders and Legs
    /// grids alike.
    /// </summary>
    private bool PosturesMissing => Missing.Contains("Back");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-method-entry");
        builder.AddAttribute(2, "data-form", "Bp");

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "class", "kim-step");
        builder.AddContent(5, Loc["kim.bp.step1"]);
        builder.CloseElement();

        builder.OpenComponent<KimNumber>(6);
        builder.AddComponentParameter(7, "KeyPrefix", "kim.bp.durationMin");
        // KimNumber works in double, so the int is widened here. The callback on the next
        // parameter casts back with (int), which truncates toward zero, so 12.7 would be stored as
        // 12.
        builder.AddComponentParameter(8, "Value", (double)Value.DurationMin);
        builder.AddComponentParameter(9, "Min", 0d);
        builder.AddComponentParameter(10, "Max", 720d);
        builder.AddComponentParameter(11, "Integer", true);
        builder.AddComponentParameter(12, "Missing", Missing.Contains("DurationMin"));
        builder.AddComponentParameter(13, "ValueChanged",
            EventCallback.Factory.Create<double>(this, (double v) => Set(x => x.DurationMin = (int)v)));
        builder.CloseComponent();

        builder.OpenElement(14, "h3");
        builder.AddAttribute(15, "class", "kim-step");
        builder.AddContent(16, Loc["kim.bp.step2"]);
        builder.CloseElement();

        builder.OpenElement(17, "h4");
        builder.AddAttribute(18, "class", "kim-group");
        builder.AddContent(19, Loc["kim.bp.postures"]);
        builder.CloseElement();

        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "kim-note kim-rule");
        builder.AddContent(22, Loc["kim.bp.noteCount"]);
        builder.CloseElement();

        // Row pictures for Back stop after row 4: any row index above 4 gets null instead of a
        // path. Shoulders and Legs get a path for every row.
        AddGrid(builder, 23, "kim.bp.back", 6, 4, Value.Back, KimBpPart.Back,
            r => r > 4 ? null : $"_content/CyteMex.UI/kim/bp-back-{r}.png", x => x.Back);
        AddGrid(builder, 24, "kim.bp.shoulders", 3, 4, Value.Shoulders, KimBpPart.Shoulders,
            r => $"_content/CyteMex.UI/kim/bp-shoulders-{r}.png", x => x.Shoulders);
        AddGrid(builder, 25, "kim.bp.legs", 2, 4, Value.Legs, KimBpPart.Legs,
            r => $"_content/CyteMex.UI/kim/bp-legs-{r}.png", x => x.Legs);

        builder.OpenElement(26, "h4");
        builder.AddAttribute(27, "class", "kim-group");
        builder.AddContent(28, Loc["kim.bp.workingConditions"]);
        builder.CloseElement();

        // Passing null as rowImage marks this as a condition grid, so AddGrid skips the share
        // group, the note, the pictures and the missing marker.
        AddGrid(builder, 29, "kim.bp.extra", 5, 3, Value.Extra, KimBpPart.Extra, null, x => x.Extra);

        builder.OpenElement(30, "h4");
        builder.AddAttribute(31, "class", "kim-group");
        builder.AddContent(32, Loc["kim.bp.additionalConditions"]);
        builder.CloseElement();

        AddGrid(builder, 33, "kim.bp.environment", 4, 3, Value.Environment, KimBpPart.Environment, null, x => x.Environment);

        builder.OpenElement(34, "p");
        builder.AddAttribute(35, "class", "kim-sums");
        builder.AddContent(36, Sums());
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One scoring grid. Posture grids pass row pictures and also get the duration-share
    /// group, the note and the missing marker; the condition grids pass none.
    /// </summary>
    private void AddGrid(RenderTreeBuilder builder, int sequence, string key, int rows, int cols, bool[] layer,
        KimBpPart part, Func<int, string?>? rowImage, Func<KimBp, bool[]> grid)
    {
        // The region gives each grid its own sequence space. That lets the inner numbers 0–11
        // repeat across all five calls while the outer sequence keeps the grids apart for diffing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<KimGrid>(0);
        builder.AddComponentParameter(1, "KeyPrefix", key);
        builder.AddComponentParameter(2, "TitleKey", key);
        builder.AddComponentParameter(3, "Rows", rows);
        builder.AddComponentParameter(4, "Cols", cols);
        // The single bool array is wrapped as the only layer, so the Layer value in toggle events
        // is never read by Toggle.
        builder.AddComponentParameter(5, "Layers", (IReadOnlyList<bool[]>)new[] { layer });
        builder.AddComponentParameter(6, "Points", new Func<int, int, double>((r, c) => BpScoring.CellPoints(part, r, c)));
        if (rowImage != null)
        {
            builder.AddComponentParameter(7, "Groups", (IReadOnlyList<KimGridGroup>)Share);
            builder.AddComponentParameter(8, "Notes", (IReadOnlyList<string>)OneNote);
            builder.AddComponentParameter(9, "RowImage", rowImage);
            builder.AddComponentParameter(10, "Missing", PosturesMissing);
        }
        builder.AddComponentParameter(11, "OnToggle",
            EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, t => Toggle(grid, t)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private Task Set(Action<KimBp> change) => OnEdit.InvokeAsync(change);
    /// <summary>
    /// The array is resolved through the selector on the instance the parent hands to the action,
    /// not on the captured Value. Indexes outside the array are dropped silently.
    /// </summary>
    private Task Toggle(Func<KimBp, bool[]> grid, (int Layer, int Index, bool On) t) =>
        Set(x => { var a = grid(x); if (t.Index >= 0 && t.Index < a.Length) a[t.Index] = t.On; });

    private string Sums()
    {
        // The three column totals are formatted with KimMethodScore.Points. If ColumnSums throws
        // ArgumentException, dashes are shown in all three places instead.
        try { var (l, m, h) = BpScoring.ColumnSums(Value);
            return Loc.F("kim.bp.sums", KimMethodScore.Points(l), KimMethodScore.Points(m), KimMethodScore.Points(h)); }
        catch (ArgumentException) { return Loc.F("kim.bp.sums", "–", "–", "–"); }
    }

    /// <summary>
    /// Both arrays are allocated once and shared by every form instance and every render.
    /// </summary>
    private static readonly KimGridGroup[] Share = [new("kim.bp.durationShare", 0, 3)];
    private static readonly string[] OneNote = ["note"];
}
