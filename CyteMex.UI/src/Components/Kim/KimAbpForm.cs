/*
 * Renders the entry form for one KimAbp record: a duration number, a 4×7 force grid and a set of
 * rating choices. Each control reads its current value from Value. Each edit is wrapped as an
 * Action<KimAbp> and passed up through OnEdit by way of Set, so nothing in this class writes to
 * Value itself. The screen reflects an edit only after the OnEdit handler runs the delegate and
 * the form renders again. Missing holds property names, and a control is flagged when its name is
 * in that list.
 */
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

// Entry form for the ABP method. Cell clicks and rating radios write
// straight into the bound module.
public class KimAbpForm : ComponentBase
{
    /// <summary>
    /// Shared by every instance and handed to the grid by reference. The two ranges 0–2 and 3–6 run
    /// from 0 to 6 without a gap, the same count as the seven Cols given to the grid.
    /// </summary>
    static readonly KimGridGroup[] Groups =
    [
        new("kim.abp.force.holding", 0, 2, "kim.abp.force.holdingUnit"),
        new("kim.abp.force.moving", 3, 6, "kim.abp.force.movingUnit"),
    ];
    /// <summary>
    /// Note keys passed unchanged to the grid's Notes parameter.
    /// </summary>
    static readonly string[] GridNotes =
    [
        "noteCount",
    ];

    /// <summary>
    /// Read on every render (Value.Force, Value.Symmetry and so on), so rendering throws if the
    /// parent leaves it unset; the null! only silences the compiler.
    /// </summary>
    [Parameter, EditorRequired] public KimAbp Value { get; set; } = null!;
    /// <summary>
    /// Receives a change to apply rather than a new value. The handler decides which KimAbp the
    /// delegate runs against.
    /// </summary>
    [Parameter] public EventCallback<Action<KimAbp>> OnEdit { get; set; }
    [Inject] LocService Loc { get; set; } = null!;
    /// <summary>
    /// Defaults to an empty list, so every Contains check below is false and no control is flagged
    /// when the parent passes nothing.
    /// </summary>
    [Parameter] public IReadOnlyList<string> Missing { get; set; } = [];

    /// <summary>
    /// Every control's change path goes through here. Set returns OnEdit's task, so a caller
    /// awaiting it waits for the parent's handler.
    /// </summary>
    Task Set(Action<KimAbp> change) => OnEdit.InvokeAsync(change);
    /// <summary>
    /// The grid reports its layer and the cell's index in Force, row by row; the one layer is Force.
    /// </summary>
    Task Toggle((int Layer, int Index, bool On) t) => Set(x =>
    {
        // Indexes outside Force are dropped without an error, so a grid larger than the array never
        // throws, but clicks past its end change nothing.
        if (t.Index >= 0 && t.Index < x.Force.Length) x.Force[t.Index] = t.On;
    });

    /// <summary>
    /// Each number passed to the builder is a fixed sequence number used to match output between
    /// renders. The numbers must stay unique and rising within this method, so an inserted element
    /// needs fresh numbers rather than a copy of a neighbour's.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "kim-method-entry");
        __builder.AddAttribute(2, "data-form", "Abp");
        // Blazor CSS-isolation scope attribute, repeated on each element so the component's scoped
        // styles match it.
        __builder.AddAttribute(3, "b-zhhnqtd49p");
        __builder.OpenElement(4, "h3");
        __builder.AddAttribute(5, "class", "kim-step");
        __builder.AddAttribute(6, "b-zhhnqtd49p");
        __builder.AddContent(7, Loc["kim.abp.step1"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n    ");
        __builder.OpenComponent<KimNumber>(9);
        __builder.AddComponentParameter(10, "KeyPrefix", "kim.abp.durationMin");
        // The int duration is widened to double because KimNumber takes a double.
        __builder.AddComponentParameter(11, "Value", (double)Value.DurationMin);
        __builder.AddComponentParameter(12, "Min", 0.0);
        __builder.AddComponentParameter(13, "Max", 720.0);
        __builder.AddComponentParameter(14, "Integer", true);
        __builder.AddComponentParameter(15, "Missing", Missing.Contains("DurationMin"));
        // The double is cast back to int, which truncates toward zero: 12.9 becomes 12. Integer
        // and the 0–720 bounds are only passed to KimNumber; nothing here enforces them.
        __builder.AddComponentParameter(16, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, (double v) => Set(x => x.DurationMin = (int)v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(17, "\r\n\r\n    ");
        __builder.OpenElement(18, "h3");
        __builder.AddAttribute(19, "class", "kim-step");
        __builder.AddAttribute(20, "b-zhhnqtd49p");
        __builder.AddContent(21, Loc["kim.abp.step2"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n    ");
        __builder.OpenElement(23, "p");
        __builder.AddAttribute(24, "class", "kim-note");
        __builder.AddAttribute(25, "b-zhhnqtd49p");
        __builder.AddContent(26, Loc["kim.abp.step2.note"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\r\n    ");
        __builder.OpenElement(28, "p");
        __builder.AddAttribute(29, "class", "kim-note");
        __builder.AddAttribute(30, "b-zhhnqtd49p");
        __builder.AddContent(31, Loc["kim.abp.step2.noteDistance"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n    ");
        __builder.OpenComponent<KimGrid>(33);
        __builder.AddComponentParameter(34, "KeyPrefix", "kim.abp.force");
        __builder.AddComponentParameter(35, "TitleKey", "kim.abp.force.title");
        __builder.AddComponentParameter(36, "CornerKey", "kim.abp.force.description");
        __builder.AddComponentParameter(37, "Rows", 4);
        __builder.AddComponentParameter(38, "Cols", 7);
        // A one-element array that holds the Force array itself, so the grid reads the record's
        // live cells. That is why Toggle treats Layer 0 as Force and ignores the layer number.
        __builder.AddComponentParameter(39, "Layers", new[] { Value.Force });
        // The cast selects the (int, int) → double shape of CellPoints so the method group can be
        // passed as a parameter value.
        __builder.AddComponentParameter(40, "Points", (Func<int, int, double>)AbpScoring.CellPoints);
        __builder.AddComponentParameter(41, "Groups", Groups);
        __builder.AddComponentParameter(42, "LeadKey", "kim.abp.force.lowForcesNote");
        __builder.AddComponentParameter(43, "Notes", GridNotes);
        __builder.AddComponentParameter(44, "Missing", Missing.Contains("Force"));
        // If the grid numbers cells row by row as Toggle's note says, row 2, column 3 arrives as
        // Index 2 × 7 + 3 = 17.
        __builder.AddComponentParameter(45, "OnToggle", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(int Layer, int Index, bool On)>(this, Toggle));
        __builder.CloseComponent();
        __builder.AddMarkupContent(46, "\r\n    ");
        __builder.OpenComponent<KimChoice>(47);
        __builder.AddComponentParameter(48, "KeyPrefix", "kim.abp.symmetry");
        __builder.AddComponentParameter(49, "Count", 3);
        // Count 3 with the current int; the choice's ValueChanged stores whatever int comes back,
        // unchecked here.
        __builder.AddComponentParameter(50, "Value", Value.Symmetry);
        __builder.AddComponentParameter(51, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.Symmetry = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(52, "\r\n    ");
        __builder.OpenComponent<KimChoice>(53);
        __builder.AddComponentParameter(54, "KeyPrefix", "kim.abp.posture");
        __builder.AddComponentParameter(55, "Count", 4);
        __builder.AddComponentParameter(56, "Value", Value.Posture);
        // The option index is put into the file name: for i = 2 the source is
        // _content/CyteMex.UI/kim/abp-posture-2.png.
        __builder.AddComponentParameter(57, "ImageSrc", (Func<int, string>)(i => $"_content/CyteMex.UI/kim/abp-posture-{i}.png"));
        __builder.AddComponentParameter(58, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.Posture = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(59, "\r\n\r\n    ");
        __builder.OpenElement(60, "h4");
        __builder.AddAttribute(61, "class", "kim-group");
        __builder.AddAttribute(62, "b-zhhnqtd49p");
        __builder.AddContent(63, Loc["kim.abp.unfavourableConditions"]);
        __builder.CloseElement();
        // Static illustration written as raw markup. The srcset lists the same file at 2x, and the
        // empty alt marks it as decorative.
        __builder.AddMarkupContent(64, "\r\n    <img class=\"kim-illustration\" src=\"_content/CyteMex.UI/kim/lhc-joint-limits.png\" srcset=\"_content/CyteMex.UI/kim/lhc-joint-limits.png 2x\" alt b-zhhnqtd49p>\r\n    ");
        __builder.OpenComponent<KimChoice>(65);
        __builder.AddComponentParameter(66, "KeyPrefix", "kim.abp.armPosition");
        __builder.AddComponentParameter(67, "Count", 3);
        __builder.AddComponentParameter(68, "Value", Value.ArmPosition);
        __builder.AddComponentParameter(69, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.ArmPosition = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(70, "\r\n    ");
        __builder.OpenComponent<KimChoice>(71);
        __builder.AddComponentParameter(72, "KeyPrefix", "kim.abp.grip");
        __builder.AddComponentParameter(73, "Count", 3);
        __builder.AddComponentParameter(74, "Value", Value.Grip);
        __builder.AddComponentParameter(75, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.Grip = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(76, "\r\n    ");
        __builder.OpenComponent<KimChoice>(77);
        __builder.AddComponentParameter(78, "KeyPrefix", "kim.abp.environment");
        __builder.AddComponentParameter(79, "Count", 3);
        __builder.AddComponentParameter(80, "Value", Value.Environment);
        __builder.AddComponentParameter(81, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.Environment = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(82, "\r\n    ");
        __builder.OpenComponent<KimChoice>(83);
        __builder.AddComponentParameter(84, "KeyPrefix", "kim.abp.spatial");
        __builder.AddComponentParameter(85, "Count", 3);
        __builder.AddComponentParameter(86, "Value", Value.Spatial);
        __builder.AddComponentParameter(87, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.Spatial = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(88, "\r\n    ");
        __builder.OpenComponent<KimChoice>(89);
        __builder.AddComponentParameter(90, "KeyPrefix", "kim.abp.clothing");
        // Clothing is the only rating here with two options; the others have three or four.
        __builder.AddComponentParameter(91, "Count", 2);
        __builder.AddComponentParameter(92, "Value", Value.Clothing);
        __builder.AddComponentParameter(93, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.Clothing = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(94, "\r\n    ");
        __builder.OpenComponent<KimChoice>(95);
        __builder.AddComponentParameter(96, "KeyPrefix", "kim.abp.workOrganisation");
        __builder.AddComponentParameter(97, "Count", 3);
        __builder.AddComponentParameter(98, "Value", Value.WorkOrganisation);
        __builder.AddComponentParameter(99, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, (int v) => Set(x => x.WorkOrganisation = v)));
        __builder.CloseComponent();
        // Closes the outer div from the start of the method, matching the single top-level element
        // opened there.
        __builder.CloseElement();
    }
}
