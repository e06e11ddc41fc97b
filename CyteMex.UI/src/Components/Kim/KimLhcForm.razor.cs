/*
 * A Blazor component that builds a form for one KimLhc value by hand: headings, a numeric input
 * per number field (KimNumber) and a choice input per rating field (KimChoice), grouped into
 * steps. It never changes Value itself; each input's ValueChanged wraps the new value in an
 * Action<KimLhc> and hands it to OnEdit through Set, so the parent applies the edit and passes
 * Value back. Missing lists field names to flag. Each helper wraps its output in a region, so
 * inner sequence numbers restart at 0 without clashing with the outer ones.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Soltelix.Core.Kim;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

public class KimLhcForm : ComponentBase
{
    /// <summary>
    /// Added as a bare attribute to each element this component renders, so the styles scoped to
    /// this component match them.
    /// </summary>
    private const string ScopeId = "b-w9f02rr26s";

    [Parameter, EditorRequired] public KimLhc Value { get; set; } = default!;
    [Parameter] public EventCallback<Action<KimLhc>> OnEdit { get; set; }
    [Inject] private LocService Loc { get; set; } = default!;
    /// <summary>
    /// Field names compared with the missingField argument of Number and Choice; an empty list
    /// flags nothing.
    /// </summary>
    [Parameter] public IReadOnlyList<string> Missing { get; set; } = [];
    [Parameter] public RenderFragment? MassHelper { get; set; }
    private static readonly string[] SingleNote = ["note"];

    /// <summary>
    /// The posture choice gets two notes below pictogram 5 and three from 5 up; for example, 4
    /// gives ["note","noteSitting"] and 5 adds "noteAbp".
    /// </summary>
    private string[] PostureNotes =>
        Value.PosturePictogram < 5 ? ["note", "noteSitting"] : ["note", "noteSitting", "noteAbp"];

    /// <summary>
    /// Sends the edit to the parent. If no OnEdit is bound, the default EventCallback has no
    /// delegate and the call does nothing.
    /// </summary>
    private Task Set(Action<KimLhc> change) => OnEdit.InvokeAsync(change);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kim-method-entry");
        builder.AddAttribute(2, "data-form", "Lhc");
        builder.AddAttribute(3, ScopeId);

        Heading(builder, 4, "h3", "kim-step", "kim.lhc.step1");
        Number(builder, 5, "kim.lhc.frequencyPerDay", Value.FrequencyPerDay, 2500d, true, null,
            "FrequencyPerDay", (x, v) => x.FrequencyPerDay = (int)v);

        Heading(builder, 6, "h3", "kim-step", "kim.lhc.step2");
        Number(builder, 7, "kim.lhc.loadMassKg", Value.LoadMassKg, 100d, false, 0.01,
            "LoadMassKg", (x, v) => x.LoadMassKg = v);
        // The optional helper content is placed right after the mass input.
        builder.AddContent(8, MassHelper);
        Choice(builder, 9, "kim.lhc.loadHandlingConditions", 3, Value.LoadHandlingConditions,
            (x, v) => x.LoadHandlingConditions = v);
        Choice(builder, 10, "kim.lhc.posturePictogram", 10, Value.PosturePictogram,
            (x, v) => x.PosturePictogram = v,
            notes: PostureNotes,
            missingField: "PosturePictogram",
            imageSrc: i => $"_content/CyteMex.UI/kim/lhc-posture-{i}.png");

        Heading(builder, 11, "h4", "kim-group", "kim.lhc.additionalPoints");
        Choice(builder, 12, "kim.lhc.trunkTwist", 3, Value.TrunkTwist, (x, v) => x.TrunkTwist = v);
        Choice(builder, 13, "kim.lhc.loadDistance", 3, Value.LoadDistance, (x, v) => x.LoadDistance = v);
        Choice(builder, 14, "kim.lhc.armsRaised", 3, Value.ArmsRaised, (x, v) => x.ArmsRaised = v);
        Choice(builder, 15, "kim.lhc.handsAboveShoulders", 3, Value.HandsAboveShoulders,
            (x, v) => x.HandsAboveShoulders = v);

        Heading(builder, 16, "h4", "kim-group", "kim.lhc.unfavourableConditions");
        // The raw markup gets no attributes from the builder, so the scope attribute is written
        // into the string after an empty alt.
        builder.AddMarkupContent(17,
            "<img class=\"kim-illustration\" src=\"_content/CyteMex.UI/kim/lhc-joint-limits.png\" " +
            "srcset=\"_content/CyteMex.UI/kim/lhc-joint-limits.png 2x\" alt " + ScopeId + ">");
        Choice(builder, 18, "kim.lhc.jointLimitPosture", 3, Value.JointLimitPosture,
            (x, v) => x.JointLimitPosture = v);
        Choice(builder, 19, "kim.lhc.gripConditions", 3, Value.GripConditions, (x, v) => x.GripConditions = v);
        Choice(builder, 20, "kim.lhc.adverseClimate", 2, Value.AdverseClimate, (x, v) => x.AdverseClimate = v);
        Choice(builder, 21, "kim.lhc.spatialConditions", 3, Value.SpatialConditions,
            (x, v) => x.SpatialConditions = v);
        Choice(builder, 22, "kim.lhc.clothing", 2, Value.Clothing, (x, v) => x.Clothing = v);
        Choice(builder, 23, "kim.lhc.holdCarryDifficulty", 3, Value.HoldCarryDifficulty,
            (x, v) => x.HoldCarryDifficulty = v, notes: SingleNote);
        Choice(builder, 24, "kim.lhc.workOrganisation", 3, Value.WorkOrganisation,
            (x, v) => x.WorkOrganisation = v);

        builder.CloseElement();
    }

    private void Heading(RenderTreeBuilder builder, int sequence, string tag, string cssClass, string key)
    {
        // The region gives the inner frames their own sequence space, so the fixed 0..3 below
        // don't collide across calls.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, tag);
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, ScopeId);
        builder.AddContent(3, Loc[key]);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void Number(RenderTreeBuilder builder, int sequence, string keyPrefix, double value, double max,
        bool integer, double? step, string missingField, Action<KimLhc, double> assign)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<KimNumber>(0);
        builder.AddComponentParameter(1, "KeyPrefix", keyPrefix);
        builder.AddComponentParameter(2, "Value", value);
        // The lower bound is 0 for every number field; only Max differs per call.
        builder.AddComponentParameter(3, "Min", 0d);
        builder.AddComponentParameter(4, "Max", max);
        // Integer and Step are only passed when given. Each keeps a fixed sequence number so
        // diffing stays stable when they are absent.
        if (integer)
        {
            builder.AddComponentParameter(5, "Integer", true);
        }
        if (step is double stepValue)
        {
            builder.AddComponentParameter(6, "Step", stepValue);
        }
        // Flagged when Missing contains missingField, for example "LoadMassKg".
        builder.AddComponentParameter(7, "Missing", Missing.Contains(missingField));
        // The note key comes from the prefix; for example, "kim.lhc.loadMassKg" gives
        // "kim.lhc.loadMassKg.note".
        builder.AddComponentParameter(8, "NoteKey", keyPrefix + ".note");
        builder.AddComponentParameter(9, "ValueChanged",
            EventCallback.Factory.Create<double>(this, v => Set(x => assign(x, v))));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void Choice(RenderTreeBuilder builder, int sequence, string keyPrefix, int count, int value,
        Action<KimLhc, int> assign, IReadOnlyList<string>? notes = null, string? missingField = null,
        Func<int, string>? imageSrc = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<KimChoice>(0);
        builder.AddComponentParameter(1, "KeyPrefix", keyPrefix);
        builder.AddComponentParameter(2, "Count", count);
        builder.AddComponentParameter(3, "Value", value);
        // With an image source the options are shown as images only, with ShowText turned off.
        if (imageSrc is not null)
        {
            builder.AddComponentParameter(4, "ShowText", false);
            builder.AddComponentParameter(5, "ImageSrc", imageSrc);
        }
        if (notes is not null)
        {
            builder.AddComponentParameter(6, "Notes", notes);
        }
        // Only choices given a missingField can be flagged. Here only the posture choice passes
        // one.
        if (missingField is not null)
        {
            builder.AddComponentParameter(7, "Missing", Missing.Contains(missingField));
        }
        // The int from KimChoice is captured in a closure and applied by the parent through
        // OnEdit, not written to Value here.
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<int>(this, v => Set(x => assign(x, v))));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
