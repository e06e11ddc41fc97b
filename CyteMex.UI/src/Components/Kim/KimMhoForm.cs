/*
 * Renders an editing form for a KimMho record as a Blazor render tree: a duration input, a 6-by-8
 * grid with one layer per hand, a line of per-hand point sums and five single-choice questions.
 * The component never writes to Value itself. Every input wraps its change in an Action<KimMho>
 * and sends it through Set to OnEdit, and the parent page applies it and re-renders with the new
 * Value. Missing lists JSON field names, and each input checks it to show its incomplete flag.
 * Step and Choice wrap their output in regions, so their inner sequence numbers can restart at
 * zero without clashing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// Component 18 — MHO upper-extremity test (<c>Kim-v2/UI/KimMho.razor</c>). The one v2 grid with
/// THREE worded levels: each cell is either clicked off, or one of "Holding weight" (1 pt) or
/// "Moving weight" (2 pts).
/// </summary>
public class KimMhoForm : ComponentBase
{
    /// <summary>
    /// The numeric pairs 0–2 and 3–7 are adjacent ranges that together cover 0 through 7, the same
    /// count as the eight grid columns passed below.
    /// </summary>
    private static readonly KimGridGroup[] Groups =
    [
        new("kim.mho.grid.holding", 0, 2, "kim.mho.grid.holdingUnit"),
        new("kim.mho.grid.moving", 3, 7, "kim.mho.grid.movingUnit"),
    ];

    /// <summary>
    /// GridNotes goes to the grid, and SingleNote goes only to the hand/arm position question.
    /// </summary>
    private static readonly string[] GridNotes = ["noteCount", "note", "note1", "note2", "note3"];
    private static readonly string[] SingleNote = ["note"];

    /// <summary>The page's method model — the exact record the mho-v1 payload consumes.</summary>
    [Parameter, EditorRequired] public required KimMho Value { get; set; }

    /// <summary>Edits commit on release (on-edit). The page owns persistence and recompute.</summary>
    [Parameter] public EventCallback<Action<KimMho>> OnEdit { get; set; }

    /// <summary>KIM JSON field names of every Incomplete-flagged field in this method.</summary>
    [Parameter] public IReadOnlyList<string> Missing { get; set; } = [];

    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// This is recomputed on every render, so the extra "note7" appears only while Posture is 3.
    /// </summary>
    private string[] PostureNotes => Value.Posture == 3
        ? ["note5", "note6", "note7"]
        : ["note5", "note6"];

    /// <summary>Left/Right hand score line (<c>OrAdv_Spaces</c>), in the payload string format.</summary>
    private static string HandSum(bool[] hand)
        => KimMethodScore.Points(hand.Length == 48 ? MhoScoring.HandPoints(hand) : 0);

    /// <summary>
    /// A default EventCallback with no delegate returns a completed task, so edits are dropped if
    /// the page binds no OnEdit.
    /// </summary>
    private Task Set(Action<KimMho> change) => OnEdit.InvokeAsync(change);

    /// <summary>A cell click — flips exactly one entry of one hand's 48-array. Block-specific (the
    /// single-bool layer grids share the same shape but live in the shared grid component).</summary>
    private Task Toggle((int Layer, int Cell, bool Value) t) => Set(x =>
    {
        // Layer 0 means Left and any other layer means Right, which matches the order of the
        // Layers array built in BuildRenderTree.
        bool[] hand = t.Layer == 0 ? x.Left : x.Right;
        // The cell is set to the tuple's Value rather than negated, and an out-of-range index
        // leaves the array unchanged.
        if (t.Cell >= 0 && t.Cell < hand.Length) hand[t.Cell] = t.Value;
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-method-entry");
        builder.AddAttribute(2, "data-form", "Mho");

        Step(builder, 3, "kim.mho.step1");

        builder.OpenComponent<KimNumber>(10);
        builder.AddComponentParameter(11, "KeyPrefix", "kim.mho.durationMin");
        // KimNumber works in doubles, so the int is widened here and cast back in ValueChanged,
        // where (int) truncates, for example 12.9 becomes 12.
        builder.AddComponentParameter(12, "Value", (double)Value.DurationMin);
        builder.AddComponentParameter(13, "Min", 0d);
        builder.AddComponentParameter(14, "Max", 720d);
        builder.AddComponentParameter(15, "Integer", true);
        // Missing is matched by exact JSON field name, so a field is flagged only when
        // "DurationMin" is listed.
        builder.AddComponentParameter(16, "Missing", Missing.Contains("DurationMin"));
        builder.AddComponentParameter(17, "ValueChanged",
            EventCallback.Factory.Create<double>(this, v => Set(x => x.DurationMin = (int)v)));
        builder.CloseComponent();

        Step(builder, 20, "kim.mho.step2");

        builder.OpenComponent<KimGrid>(30);
        builder.AddComponentParameter(31, "KeyPrefix", "kim.mho.grid");
        builder.AddComponentParameter(32, "TitleKey", "kim.mho.grid.title");
        builder.AddComponentParameter(33, "CornerKey", "kim.mho.grid.description");
        builder.AddComponentParameter(34, "Rows", 6);
        builder.AddComponentParameter(35, "Cols", 8);
        // The hand arrays are passed as they are, and Toggle later writes into the same arrays
        // inside the edit action.
        builder.AddComponentParameter(36, "Layers", (IReadOnlyList<bool[]>)new[] { Value.Left, Value.Right });
        builder.AddComponentParameter(37, "LayerLabels",
            (IReadOnlyList<string>)new string[] { Loc["kim.mho.left"], Loc["kim.mho.right"] });
        builder.AddComponentParameter(38, "HasCell", (Func<int, int, bool>)KimMho.HasCell);
        builder.AddComponentParameter(39, "Points", (Func<int, int, double>)MhoScoring.CellPoints);
        builder.AddComponentParameter(40, "Groups", (IReadOnlyList<KimGridGroup>)Groups);
        builder.AddComponentParameter(41, "Notes", (IReadOnlyList<string>)GridNotes);
        // The grid's incomplete flag depends only on the name "Left" being listed.
        builder.AddComponentParameter(42, "Missing", Missing.Contains("Left"));
        builder.AddComponentParameter(43, "OnToggle",
            EventCallback.Factory.Create<(int, int, bool)>(this, Toggle));
        builder.CloseComponent();

        builder.OpenElement(50, "p");
        builder.AddAttribute(51, "class", "kim-hand-sums");
        // HandSum scores only a 48-entry array and otherwise formats 0, so a hand array of the
        // wrong size shows a zero sum instead of throwing.
        builder.AddContent(52, Loc.F("kim.mho.handSums", new object[] { HandSum(Value.Left), HandSum(Value.Right) }));
        builder.CloseElement();

        // The integer after the key is the number of options KimChoice offers, and the lambda
        // writes the chosen index into the matching property.
        Choice(builder, 60, "kim.mho.grip", 3, Value.Grip, null, null, (x, v) => x.Grip = v);
        Choice(builder, 61, "kim.mho.handArmPosition", 4, Value.HandArmPosition, SingleNote, null,
            (x, v) => x.HandArmPosition = v);
        Choice(builder, 62, "kim.mho.adverseConditions", 3, Value.AdverseConditions, null, null,
            (x, v) => x.AdverseConditions = v);
        // The picture path is built from the option index, so option 2 loads mho-posture-2.png.
        Choice(builder, 63, "kim.mho.posture", 4, Value.Posture, PostureNotes,
            i => $"_content/CyteMex.UI/kim/mho-posture-{i}.png", (x, v) => x.Posture = v);
        Choice(builder, 64, "kim.mho.workOrganisation", 3, Value.WorkOrganisation, null, null,
            (x, v) => x.WorkOrganisation = v);

        builder.CloseElement();
    }

    /// <summary>A numbered step heading.</summary>
    private void Step(RenderTreeBuilder builder, int sequence, string key)
    {
        // The region gives the heading its own sequence space, which is why the inner numbers 0–2
        // are safe to reuse for each step.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h3");
        builder.AddAttribute(1, "class", "kim-step");
        builder.AddContent(2, Loc[key]);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>One single-choice question; notes and pictures only where the question has them.</summary>
    private void Choice(RenderTreeBuilder builder, int sequence, string keyPrefix, int count, int value,
        IReadOnlyList<string>? notes, Func<int, string>? imageSrc, Action<KimMho, int> apply)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<KimChoice>(0);
        builder.AddComponentParameter(1, "KeyPrefix", keyPrefix);
        builder.AddComponentParameter(2, "Count", count);
        builder.AddComponentParameter(3, "Value", value);
        // Notes and ImageSrc are only set when supplied, so questions without them leave
        // KimChoice's own defaults in place.
        if (notes is not null) builder.AddComponentParameter(4, "Notes", notes);
        if (imageSrc is not null) builder.AddComponentParameter(5, "ImageSrc", imageSrc);
        builder.AddComponentParameter(6, "ValueChanged",
            EventCallback.Factory.Create<int>(this, v => Set(x => apply(x, v))));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
