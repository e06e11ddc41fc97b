/*
 * Renders the editing form for a KimPp value in two headed steps: first a time mode with one
 * matching quantity input, then the device, mass, road, incline, condition flags, device flaws,
 * posture and work organisation. The component never writes to Value itself. Every child change is
 * wrapped in an Action<KimPp> and passed to the parent through OnEdit, and the parent applies it
 * and supplies the updated Value on the next render. The Missing list of property names decides
 * which inputs are marked as missing.
 */
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Kim;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components.Kim;

/// <summary>Formulář metody Pp — obrázky zařízení (pp-device-{i}.png) a pracovních poloh (pp-posture-{i}.png).</summary>
public class KimPpForm : ComponentBase
{
    /// <summary>
    /// Read only while building the render tree, so what is shown always reflects the object the
    /// parent last passed in.
    /// </summary>
    [Parameter, EditorRequired] public KimPp Value { get; set; } = default!;
    [Parameter] public EventCallback<Action<KimPp>> OnEdit { get; set; }
    [Inject] private LocService Loc { get; set; } = default!;
    /// <summary>
    /// Matched by exact property name ("DistanceM", "Device", and so on). The empty default flags
    /// nothing, and inputs given no Missing argument (road condition, incline, flags, work
    /// organisation) are never flagged.
    /// </summary>
    [Parameter] public IReadOnlyList<string> Missing { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Every edit in this form goes through here, so ownership and mutation of the KimPp stay with
    /// whoever handles OnEdit.
    /// </summary>
    private Task Set(Action<KimPp> change) => OnEdit.InvokeAsync(change);

    /// <summary>
    /// Static arrays, so each render passes the same instances to the child components instead of
    /// allocating new ones.
    /// </summary>
    private static readonly string[] DeviceNotes = ["note3", "note4", "note5"];
    private static readonly string[] InclineNotes = ["note6", "note7"];
    private static readonly string[] SingleNote = ["note"];

    /// <summary>
    /// Maps option index i to the single bit 1 &lt;&lt; i. For example, i = 2 gives 4: turning it
    /// on ORs 4 into Conditions, turning it off ANDs with ~4, and all other bits are left as they
    /// were. With Count 6, indices 0 to 5 cover values 1 to 32.
    /// </summary>
    private Task ToggleCondition((int i, bool on) t)
    {
        var bit = (PpConditions)(1 << t.i);
        return Set(x => x.Conditions = t.on ? x.Conditions | bit : x.Conditions & ~bit);
    }

    /// <summary>
    /// Same bit scheme as ToggleCondition, applied to Flaws. With Count 4, indices 0 to 3 give
    /// values 1, 2, 4 and 8.
    /// </summary>
    private Task ToggleFlaw((int i, bool on) t)
    {
        var bit = (PpDeviceFlaws)(1 << t.i);
        return Set(x => x.Flaws = t.on ? x.Flaws | bit : x.Flaws & ~bit);
    }

    /// <summary>
    /// The integer passed to each builder call is that call site's fixed sequence number, which
    /// Blazor uses to match elements between renders. Keep them constant and ascending when adding
    /// or moving markup.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "kim-method-entry");
        __builder.AddAttribute(2, "data-form", "Pp");
        __builder.AddAttribute(3, "b-s5yf4r7o47");
        __builder.OpenElement(4, "h3");
        __builder.AddAttribute(5, "class", "kim-step");
        __builder.AddAttribute(6, "b-s5yf4r7o47");
        __builder.AddContent(7, Loc["kim.pp.step1"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimChoice>(9);
        __builder.AddComponentParameter(10, "KeyPrefix", "kim.pp.timeMode");
        __builder.AddComponentParameter(11, "Count", 3);
        // The enum is passed as an int, and the ValueChanged callback casts the chosen index back
        // to PpTimeMode. AllowNone false means the choice is not meant to be cleared.
        __builder.AddComponentParameter(12, "Value", (int)Value.TimeMode);
        __builder.AddComponentParameter(13, "AllowNone", false);
        __builder.AddComponentParameter(14, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.TimeMode = (PpTimeMode)v)));
        __builder.CloseComponent();
        // Only one quantity input is shown: distance for Distance, duration for Duration, and the
        // table class select for any other mode. Switching modes leaves the other fields' stored
        // values untouched.
        if (Value.TimeMode == Soltelix.Core.Kim.PpTimeMode.Distance)
        {
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimNumber>(15);
            __builder.AddComponentParameter(16, "KeyPrefix", "kim.pp.distanceM");
            // KimNumber works in double. The result is cast back with (int)v, which truncates
            // toward zero, so 12.7 would be stored as 12.
            __builder.AddComponentParameter(17, "Value", (double)Value.DistanceM);
            __builder.AddComponentParameter(18, "Min", 0.0);
            // Distance is bounded to 0 to 9999 and flagged as missing under the name "DistanceM".
            __builder.AddComponentParameter(19, "Max", 9999.0);
            __builder.AddComponentParameter(20, "Integer", true);
            __builder.AddComponentParameter(21, "Missing", Missing.Contains("DistanceM"));
            __builder.AddComponentParameter(22, "NoteKey", "kim.pp.tableClass.note");
            __builder.AddComponentParameter(23, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, v => Set(x => x.DistanceM = (int)v)));
            __builder.CloseComponent();
        }
        else if (Value.TimeMode == Soltelix.Core.Kim.PpTimeMode.Duration)
        {
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimNumber>(24);
            __builder.AddComponentParameter(25, "KeyPrefix", "kim.pp.durationMin");
            __builder.AddComponentParameter(26, "Value", (double)Value.DurationMin);
            __builder.AddComponentParameter(27, "Min", 0.0);
            // Duration is bounded to 0 to 720 and converted back to int by truncation, as with
            // distance.
            __builder.AddComponentParameter(28, "Max", 720.0);
            __builder.AddComponentParameter(29, "Integer", true);
            __builder.AddComponentParameter(30, "Missing", Missing.Contains("DurationMin"));
            __builder.AddComponentParameter(31, "NoteKey", "kim.pp.tableClass.note");
            __builder.AddComponentParameter(32, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<double>(this, v => Set(x => x.DurationMin = (int)v)));
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<CyteMex.UI.Components.Kim.KimSelect>(33);
            __builder.AddComponentParameter(34, "KeyPrefix", "kim.pp.tableClass");
            // Thirteen table class options. The selected index is stored directly in TableClass,
            // with no conversion.
            __builder.AddComponentParameter(35, "Count", 13);
            __builder.AddComponentParameter(36, "Value", Value.TableClass);
            __builder.AddComponentParameter(37, "NoteKey", "kim.pp.tableClass.note");
            __builder.AddComponentParameter(38, "Missing", Missing.Contains("TableClass"));
            __builder.AddComponentParameter(39, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.TableClass = v)));
            __builder.CloseComponent();
        }
        __builder.OpenElement(40, "h3");
        __builder.AddAttribute(41, "class", "kim-step");
        __builder.AddAttribute(42, "b-s5yf4r7o47");
        __builder.AddContent(43, Loc["kim.pp.step2"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimChoice>(45);
        __builder.AddComponentParameter(46, "KeyPrefix", "kim.pp.device");
        // Fifteen device options with text hidden. Each index i pairs with the picture built
        // below.
        __builder.AddComponentParameter(47, "Count", 15);
        __builder.AddComponentParameter(48, "Value", Value.Device);
        __builder.AddComponentParameter(49, "ShowText", false);
        // Builds one picture per option index from the static assets of CyteMex.UI. A pp-device
        // file must exist for each of the 15 options.
        __builder.AddComponentParameter(50, "ImageSrc", new Func<int, string>(i => $"_content/CyteMex.UI/kim/pp-device-{i}.png"));
        __builder.AddComponentParameter(51, "Notes", DeviceNotes);
        __builder.AddComponentParameter(52, "Missing", Missing.Contains("Device"));
        __builder.AddComponentParameter(53, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.Device = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(54, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimSelect>(55);
        __builder.AddComponentParameter(56, "KeyPrefix", "kim.pp.massClass");
        // Nine mass classes. The index is stored as chosen in MassClass.
        __builder.AddComponentParameter(57, "Count", 9);
        __builder.AddComponentParameter(58, "Value", Value.MassClass);
        __builder.AddComponentParameter(59, "Missing", Missing.Contains("MassClass"));
        __builder.AddComponentParameter(60, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.MassClass = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(61, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimChoice>(62);
        __builder.AddComponentParameter(63, "KeyPrefix", "kim.pp.roadCondition");
        // Five road condition options with no missing-flag check.
        __builder.AddComponentParameter(64, "Count", 5);
        __builder.AddComponentParameter(65, "Value", Value.RoadCondition);
        __builder.AddComponentParameter(66, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.RoadCondition = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(67, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimChoice>(68);
        __builder.AddComponentParameter(69, "KeyPrefix", "kim.pp.incline");
        // Four incline options, annotated with the two incline note keys.
        __builder.AddComponentParameter(70, "Count", 4);
        __builder.AddComponentParameter(71, "Value", Value.Incline);
        __builder.AddComponentParameter(72, "Notes", InclineNotes);
        __builder.AddComponentParameter(73, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.Incline = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(74, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimFlags>(75);
        __builder.AddComponentParameter(76, "KeyPrefix", "kim.pp.conditions");
        __builder.AddComponentParameter(77, "Count", 6);
        // The flag set is handed over as an int mask. KimFlags reports toggles as (index, on)
        // pairs, which ToggleCondition turns back into enum bits.
        __builder.AddComponentParameter(78, "Value", (int)Value.Conditions);
        __builder.AddComponentParameter(79, "OnToggle", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(int i, bool on)>(this, ToggleCondition));
        __builder.CloseComponent();
        __builder.AddMarkupContent(80, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimFlags>(81);
        __builder.AddComponentParameter(82, "KeyPrefix", "kim.pp.flaws");
        __builder.AddComponentParameter(83, "Count", 4);
        // Same arrangement as the conditions block, but routed to ToggleFlaw and the four flaw
        // bits.
        __builder.AddComponentParameter(84, "Value", (int)Value.Flaws);
        __builder.AddComponentParameter(85, "OnToggle", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<(int i, bool on)>(this, ToggleFlaw));
        __builder.CloseComponent();
        __builder.AddMarkupContent(86, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimChoice>(87);
        __builder.AddComponentParameter(88, "KeyPrefix", "kim.pp.posture");
        __builder.AddComponentParameter(89, "Count", 3);
        __builder.AddComponentParameter(90, "Value", Value.Posture);
        __builder.AddComponentParameter(91, "Notes", SingleNote);
        // One posture picture per index, so three pp-posture files (0 to 2) are needed to match
        // Count.
        __builder.AddComponentParameter(92, "ImageSrc", new Func<int, string>(i => $"_content/CyteMex.UI/kim/pp-posture-{i}.png"));
        __builder.AddComponentParameter(93, "Missing", Missing.Contains("Posture"));
        __builder.AddComponentParameter(94, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.Posture = v)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(95, "\r\n    ");
        __builder.OpenComponent<CyteMex.UI.Components.Kim.KimChoice>(96);
        __builder.AddComponentParameter(97, "KeyPrefix", "kim.pp.workOrganisation");
        // Three work organisation options. No missing check is passed, so this field is never
        // highlighted.
        __builder.AddComponentParameter(98, "Count", 3);
        __builder.AddComponentParameter(99, "Value", Value.WorkOrganisation);
        __builder.AddComponentParameter(100, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, v => Set(x => x.WorkOrganisation = v)));
        __builder.CloseComponent();
        // Closes the outer container div opened at the start, so every input above stays inside
        // the single data-form="Pp" element.
        __builder.CloseElement();
    }
}
