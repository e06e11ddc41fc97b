/*
 * Renders the preliminary screening form as a hand-built Blazor render tree with six method
 * sections, each a KimScreeningSection that hosts KimChecks checkbox groups and, for LHC, a
 * KimScreenLoads table. Every child edit becomes an Action<KimScreening> sent up through OnEdit,
 * so the component never changes Value directly; the parent applies the action and re-renders with
 * the new record. Verdicts are recomputed from ScreeningScoring on each render. The only local
 * state is which section is expanded, which is reported through OpenChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// The screening page body: six collapsed method sections plus the loads table.
/// </summary>
public class KimScreeningForm : ComponentBase
{
    /// <summary>
    /// Localization lookup; every visible label here is fetched from it by key.
    /// </summary>
    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>The preliminary-screen record.</summary>
    [Parameter][EditorRequired] public KimScreening Value { get; set; } = default!;

    /// <summary>Requests a mutation of <see cref="Value"/>.</summary>
    [Parameter] public EventCallback<Action<KimScreening>> OnEdit { get; set; }

    /// <summary>True when an assessment of the method already exists (disables its add control).</summary>
    [Parameter] public Func<KimMethod, bool>? IsPresent { get; set; }

    /// <summary>Add-method request.</summary>
    [Parameter] public EventCallback<KimMethod> OnAddMethod { get; set; }

    /// <summary>The section initially expanded.</summary>
    [Parameter] public KimMethod? InitialOpen { get; set; }

    /// <summary>Collapse state change.</summary>
    [Parameter] public EventCallback<KimMethod?> OpenChanged { get; set; }

    /// <summary>
    /// Expanded section, or null when all are collapsed; because AddSection compares each method
    /// against this single value, at most one section is open at a time.
    /// </summary>
    private KimMethod? _open;

    /// <summary>
    /// Headings handed to the Pp checks group; their first arguments reach 7, below the 12 items
    /// that group renders.
    /// </summary>
    private static readonly KimChecksHeading[] PpHeadings =
    [
        new(0, "kim.screening.ppCriteria.weightsQuestion"),
        new(0, "kim.screening.ppCriteria.floorConveyor"),
        new(5, "kim.screening.ppCriteria.overhead"),
        new(7, "kim.screening.ppCriteria.conditionsQuestion"),
    ];

    private static readonly KimChecksHeading[] BpHeadings =
    [
        new(0, "kim.screening.bpCriteria.group.trunkBent"),
        new(3, "kim.screening.bpCriteria.group.arms"),
        new(5, "kim.screening.bpCriteria.group.body"),
        new(6, "kim.screening.bpCriteria.group.sitting"),
        new(8, "kim.screening.bpCriteria.group.standing"),
        new(9, "kim.screening.bpCriteria.group.kneeling"),
        new(10, "kim.screening.bpCriteria.group.lying"),
    ];

    private static readonly KimChecksHeading[] BmHeadings =
    [
        new(0, "kim.screening.bmCriteria.walking"),
        new(5, "kim.screening.bmCriteria.walkingDuration"),
        new(17, "kim.screening.bmCriteria.cycling"),
        new(20, "kim.screening.bmCriteria.cyclingDuration"),
    ];

    /// <summary>
    /// Note keys passed only to the Bm checks group.
    /// </summary>
    private static readonly string[] BmNotes = ["electricNote"];

    /// <summary>
    /// InitialOpen is read only here, so later changes to that parameter do not move the expanded
    /// section; after this, Toggle alone changes _open.
    /// </summary>
    protected override void OnInitialized() => _open = InitialOpen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Computed once per render so every section's Needed flag and the ABP derived line use the
        // same result.
        var verdict = Verdict();

        // Sequence numbers are fixed per source position so the renderer can diff frames; the six
        // sections get 10 to 15 and open their own regions.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-screening");
        builder.AddAttribute(2, "data-form", "Screening");

        builder.OpenElement(3, "h3");
        builder.AddAttribute(4, "class", "kim-step");
        builder.AddContent(5, Loc["kim.screening.instructions.title"]);
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "kim-screen-instructions");
        builder.AddContent(8, Loc["kim.screening.instructions"]);
        builder.CloseElement();

        // LHC section: its body shows a hint, the four-array loads table and four aggravating
        // checks.
        AddSection(builder, 10, KimMethod.Lhc, true,
            "kim.screening.lhcLoadsHandled", "kim.screening.lhcCriteriaQuestion",
            Value.LhcApplicable, (x, v) => x.LhcApplicable = v,
            Value.LhcLoadsHandled, (x, v) => x.LhcLoadsHandled = v,
            Value.LhcTasks, (x, v) => x.LhcTasks = v,
            verdict.Lhc,
            b =>
            {
                b.OpenElement(0, "p");
                b.AddAttribute(1, "class", "kim-note");
                b.AddContent(2, Loc["kim.screening.lhcCriteriaHint"]);
                b.CloseElement();

                b.OpenComponent<KimScreenLoads>(3);
                b.AddComponentParameter(4, "Lifting", Value.LhcLifting);
                b.AddComponentParameter(5, "LiftingFrequency", Value.LhcLiftingFrequency);
                b.AddComponentParameter(6, "Carrying", Value.LhcCarrying);
                b.AddComponentParameter(7, "CarryingFrequency", Value.LhcCarryingFrequency);
                // Loads toggles arrive as (array name, index, value) and are routed by AssignLoad
                // to one of the four LHC arrays.
                b.AddComponentParameter(8, "OnToggle",
                    EventCallback.Factory.Create<(string, int, bool)>(this, t => Set(x => AssignLoad(x, t))));
                b.CloseComponent();

                // The legend uses the same key as the item prefix.
                AddChecks(b, 9, "kim.screening.lhcAggravating", 4, x => x.LhcAggravating,
                    legendKey: "kim.screening.lhcAggravating");
            });

        // Pp section: twelve criteria split under PpHeadings.
        AddSection(builder, 11, KimMethod.Pp, true,
            "kim.screening.ppApplies", "kim.screening.ppCriteria",
            Value.PpApplicable, (x, v) => x.PpApplicable = v,
            Value.PpApplies, (x, v) => x.PpApplies = v,
            Value.PpTasks, (x, v) => x.PpTasks = v,
            verdict.Pp,
            b => AddChecks(b, 0, "kim.screening.ppCriteria", 12, x => x.PpCriteria, headings: PpHeadings));

        AddSection(builder, 12, KimMethod.Mho, true,
            "kim.screening.mhoApplies", "kim.screening.mhoCriteria",
            Value.MhoApplicable, (x, v) => x.MhoApplicable = v,
            Value.MhoApplies, (x, v) => x.MhoApplies = v,
            Value.MhoTasks, (x, v) => x.MhoTasks = v,
            verdict.Mho,
            b => AddChecks(b, 0, "kim.screening.mhoCriteria", 4, x => x.MhoCriteria));

        AddSection(builder, 13, KimMethod.Abp, false,
            "kim.screening.abpApplies", "kim.screening.abpCriteria",
            Value.AbpApplicable, (x, v) => x.AbpApplicable = v,
            Value.AbpApplies, (x, v) => x.AbpApplies = v,
            Value.AbpTasks, (x, v) => x.AbpTasks = v,
            verdict.Abp,
            b =>
            {
                AddChecks(b, 0, "kim.screening.abpCriteria", 4, x => x.AbpCriteria);

                // Read-only line showing whether the verdict counts two or more ABP criteria;
                // data-on carries the same flag as the string "true" or "false" for styling.
                b.OpenElement(1, "p");
                b.AddAttribute(2, "class", "kim-screen-derived");
                b.AddAttribute(3, "data-on", verdict.AbpTwoOrMore ? "true" : "false");
                b.AddContent(4, Loc["kim.screening.abpSubCriteria"]);
                b.AddContent(5, " ");
                b.AddContent(6, Loc[verdict.AbpTwoOrMore ? "kim.screening.yes" : "kim.screening.no"]);
                b.CloseElement();

                // Five sub-criteria follow the derived line.
                AddChecks(b, 7, "kim.screening.abpSubCriteria", 5, x => x.AbpSubCriteria);
            });

        // Bp section: eleven criteria grouped under BpHeadings, with no examples.
        AddSection(builder, 14, KimMethod.Bp, false,
            "kim.screening.bpApplies", "kim.screening.bpCriteria",
            Value.BpApplicable, (x, v) => x.BpApplicable = v,
            Value.BpApplies, (x, v) => x.BpApplies = v,
            Value.BpTasks, (x, v) => x.BpTasks = v,
            verdict.Bp,
            b => AddChecks(b, 0, "kim.screening.bpCriteria", 11, x => x.BpCriteria, headings: BpHeadings));

        // Bm section: the largest group, 26 criteria with headings and the electric note.
        AddSection(builder, 15, KimMethod.Bm, false,
            "kim.screening.bmApplies", "kim.screening.bmCriteria",
            Value.BmApplicable, (x, v) => x.BmApplicable = v,
            Value.BmApplies, (x, v) => x.BmApplies = v,
            Value.BmTasks, (x, v) => x.BmTasks = v,
            verdict.Bm,
            b => AddChecks(b, 0, "kim.screening.bmCriteria", 26, x => x.BmCriteria, headings: BmHeadings, notes: BmNotes));

        builder.CloseElement();
    }

    /// <summary>
    /// Wraps one KimScreeningSection in a region so its inner sequence numbers restart at 0
    /// whatever sequence the caller passes. Each setter is wrapped in Set, so a child event becomes
    /// an edit request to the parent rather than a direct write.
    /// </summary>
    private void AddSection(
        RenderTreeBuilder builder,
        int sequence,
        KimMethod method,
        bool hasExamples,
        string appliesKey,
        string questionKey,
        bool applicable,
        Action<KimScreening, bool> setApplicable,
        bool? applies,
        Action<KimScreening, bool?> setApplies,
        string tasks,
        Action<KimScreening, string> setTasks,
        bool needed,
        RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<KimScreeningSection>(0);
        builder.AddComponentParameter(1, "Method", method);
        // Added only when true, leaving the child's own default in place otherwise.
        if (hasExamples)
        {
            builder.AddComponentParameter(2, "HasExamples", true);
        }
        builder.AddComponentParameter(3, "AppliesKey", appliesKey);
        builder.AddComponentParameter(4, "QuestionKey", questionKey);
        builder.AddComponentParameter(5, "Applicable", applicable);
        builder.AddComponentParameter(6, "OnApplicable",
            EventCallback.Factory.Create<bool>(this, v => Set(x => setApplicable(x, v))));
        builder.AddComponentParameter(7, "Applies", applies);
        builder.AddComponentParameter(8, "OnApplies",
            EventCallback.Factory.Create<bool?>(this, v => Set(x => setApplies(x, v))));
        builder.AddComponentParameter(9, "Tasks", tasks);
        builder.AddComponentParameter(10, "OnTasks",
            EventCallback.Factory.Create<string>(this, v => Set(x => setTasks(x, v))));
        builder.AddComponentParameter(11, "Needed", needed);
        // Whether any answers exist for this method, as judged by ScreeningScoring over the
        // current record.
        builder.AddComponentParameter(12, "Entered", ScreeningScoring.HasEntries(Value, method));
        builder.AddComponentParameter(13, "Present", Has(method));
        builder.AddComponentParameter(14, "OnAdd",
            EventCallback.Factory.Create(this, () => OnAddMethod.InvokeAsync(method)));
        // Only the section matching _open is rendered expanded.
        builder.AddComponentParameter(15, "Open", _open == method);
        builder.AddComponentParameter(16, "OnToggleOpen",
            EventCallback.Factory.Create(this, () => Toggle(method)));
        // The body fragment is passed as the section's ChildContent.
        builder.AddAttribute(17, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The answers selector is used twice: on Value to render the current boxes, and inside the
    /// callback on the record the parent hands to the action, so the toggle writes into that
    /// record's array.
    /// </summary>
    private void AddChecks(
        RenderTreeBuilder builder,
        int sequence,
        string keyPrefix,
        int count,
        Func<KimScreening, bool[]> answers,
        IReadOnlyList<KimChecksHeading>? headings = null,
        IReadOnlyList<string>? notes = null,
        string? legendKey = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<KimChecks>(0);
        builder.AddComponentParameter(1, "KeyPrefix", keyPrefix);
        // Optional parameters are only emitted when supplied, so KimChecks keeps its own defaults
        // for the others.
        if (legendKey is not null)
        {
            builder.AddComponentParameter(2, "LegendKey", legendKey);
        }
        builder.AddComponentParameter(3, "Count", count);
        builder.AddComponentParameter(4, "Values", answers(Value));
        if (headings is not null)
        {
            builder.AddComponentParameter(5, "Headings", headings);
        }
        if (notes is not null)
        {
            builder.AddComponentParameter(6, "Notes", notes);
        }
        builder.AddComponentParameter(7, "OnToggle",
            EventCallback.Factory.Create<(int, bool)>(this, t => Set(x => Assign(answers(x), t))));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// An ArgumentException from scoring yields an all-false verdict so the form still renders; any
    /// other exception propagates.
    /// </summary>
    private KimScreeningVerdict Verdict()
    {
        try { return ScreeningScoring.Verdict(Value); }
        catch (ArgumentException) { return Nothing; }
    }

    /// <summary>
    /// Seven false flags, so no section is marked as needed and the ABP line reads no.
    /// </summary>
    private static readonly KimScreeningVerdict Nothing =
        new(false, false, false, false, false, false, false);

    /// <summary>
    /// With no IsPresent callback every method counts as absent, leaving its add control enabled.
    /// </summary>
    private bool Has(KimMethod method) => IsPresent?.Invoke(method) ?? false;

    /// <summary>
    /// Clicking the open section closes it; clicking another opens that one. Example: with Pp open,
    /// toggling Pp sets null and toggling Bm sets Bm. Local state changes before the parent is
    /// told.
    /// </summary>
    private Task Toggle(KimMethod method)
    {
        _open = _open == method ? null : method;
        return OpenChanged.InvokeAsync(_open);
    }

    /// <summary>
    /// Hands the mutation to the parent; if OnEdit has no delegate the edit is dropped.
    /// </summary>
    private Task Set(Action<KimScreening> change) => OnEdit.InvokeAsync(change);

    /// <summary>
    /// An index outside the array is ignored: on a four-element array, index 4 or -1 changes
    /// nothing.
    /// </summary>
    private static void Assign(bool[] answers, (int Index, bool Value) t)
    {
        if (t.Index >= 0 && t.Index < answers.Length)
        {
            answers[t.Index] = t.Value;
        }
    }

    /// <summary>
    /// Maps the loads table's name to its array; an unknown name matches no case and the edit does
    /// nothing.
    /// </summary>
    private static void AssignLoad(KimScreening s, (string Which, int Index, bool Value) t)
    {
        switch (t.Which)
        {
            case "lhcLifting": Assign(s.LhcLifting, (t.Index, t.Value)); break;
            case "lhcLiftingFrequency": Assign(s.LhcLiftingFrequency, (t.Index, t.Value)); break;
            case "lhcCarrying": Assign(s.LhcCarrying, (t.Index, t.Value)); break;
            case "lhcCarryingFrequency": Assign(s.LhcCarryingFrequency, (t.Index, t.Value)); break;
        }
    }
}
