using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

/// <summary>One screening method's section: the head carries the method's picture, name, result
/// badge and an open/close button; when open, the body holds the description, the examples, the
/// Applicable checkbox, pass 1 (whether the method applies) with its task note, and pass 2 with
/// the method-specific content, the result and – while an assessment is needed but not present –
/// an add button.</summary>
public class KimScreeningSection : ComponentBase
{
    /// <summary>The Annex-VI method this section is for.</summary>
    [Parameter, EditorRequired] public KimMethod Method { get; set; }
    /// <summary>Whether the section shows this method's examples.</summary>
    [Parameter] public bool HasExamples { get; set; }

    /// <summary>Bound to the Applicable checkbox for this method.</summary>
    [Parameter] public bool Applicable { get; set; }
    /// <summary>Raised when the Applicable checkbox changes.</summary>
    [Parameter] public EventCallback<bool> OnApplicable { get; set; }

    /// <summary>Bound to pass 1 – whether the method applies.</summary>
    [Parameter] public bool? Applies { get; set; }
    /// <summary>Raised when the pass-1 answer changes.</summary>
    [Parameter] public EventCallback<bool?> OnApplies { get; set; }
    /// <summary>Raised with the trimmed free-text task answer.</summary>
    [Parameter] public EventCallback<string> OnTasks { get; set; }
    /// <summary>The current free-text answer (bound to <see cref="OnTasks"/>).</summary>
    [Parameter] public string Tasks { get; set; } = "";

    /// <summary>Translation key of the pass-1 question.</summary>
    [Parameter, EditorRequired] public string AppliesKey { get; set; } = "";
    /// <summary>Translation key of the pass-2 question.</summary>
    [Parameter, EditorRequired] public string QuestionKey { get; set; } = "";

    /// <summary>Whether a further KIM or REBA assessment is needed for this method (the outcome).</summary>
    [Parameter] public bool Needed { get; set; }
    /// <summary>Whether the answer has been entered.</summary>
    [Parameter] public bool Entered { get; set; }
    /// <summary>Whether an assessment of this method already exists.</summary>
    [Parameter] public bool Present { get; set; }
    /// <summary>Adds this method's assessment – only offered when missing
    /// (<see cref="Needed"/> is on and no <see cref="Present"/>).</summary>
    [Parameter] public EventCallback OnAdd { get; set; }
    /// <summary>Whether the section is open.</summary>
    [Parameter] public bool Open { get; set; }
    /// <summary>Toggles the section between the collapsed head and the full body.</summary>
    [Parameter] public EventCallback OnToggleOpen { get; set; }
    /// <summary>Method-specific content between the pass-2 question and the result.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    // The lower-cased method name used in the picture path and the translation keys.
    private string P => Method.ToString().ToLowerInvariant();
    /// <summary>Key into the head's badge text.</summary>
    private string BadgeKey =>
        !Needed
            ? (Entered ? "kim.screening.badge.notNeeded" : "kim.screening.badge.none")
            : "kim.screening.badge.needed";

    /// <summary>Forwards the trimmed answer to <see cref="OnTasks"/>.</summary>
    private Task SetTasks(string value) => OnTasks.InvokeAsync((value ?? "").Trim());

    [Inject] private LocService Loc { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed per source position, including those inside the if blocks, so the
    /// diff can match frames across renders; don't renumber them by hand to fill gaps.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "kim-screen-method " + (Open ? "open" : ""));
        builder.AddAttribute(2, "data-method", Method);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "kim-screen-head");

        builder.OpenElement(5, "img");
        builder.AddAttribute(6, "class", "kim-screen-picture");
        // The value-less overload adds alt with no text, so the picture counts as decorative and
        // the name span beside it carries the label.
        builder.AddAttribute(7, "alt");
        // The file name comes from the lower-cased method name, so each KimMethod value needs a
        // matching screen-{name}.png in the static assets.
        builder.AddAttribute(8, "src", "_content/CyteMex.UI/kim/screen-" + P + ".png");
        builder.CloseElement();

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "kim-screen-name");
        // This key is also used in the toggle's aria-label below; renaming it means changing both
        // places.
        builder.AddContent(11, Loc["kim.screening." + P + "Applicable"]);
        builder.CloseElement();

        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "kim-screen-badge");
        // The flags are passed as "true"/"false" strings, not bools, because Blazor drops an
        // attribute whose value is false, and these should always be present.
        builder.AddAttribute(14, "data-needed", Needed ? "true" : "false");
        builder.AddAttribute(15, "data-entered", Entered ? "true" : "false");
        builder.AddAttribute(16, "data-present", Present ? "true" : "false");
        // The badge has three states: needed; not needed once an answer is entered; none before
        // that.
        builder.AddContent(17, Loc[BadgeKey]);
        builder.CloseElement();

        // This notice sits in the head so it shows even while the section is collapsed.
        if (Present)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "kim-screen-inassessment");
            builder.AddContent(20, Loc["kim.screening.methodPresent"]);
            builder.CloseElement();
        }

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "mma-btn kim-screen-open");
        builder.AddAttribute(24, "data-method", Method);
        // Same string form as the data flags, so aria-expanded="false" is still written when the
        // section is closed.
        builder.AddAttribute(25, "aria-expanded", Open ? "true" : "false");
        builder.AddAttribute(26, "aria-label",
            Loc[Open ? "kim.methods.close" : "kim.methods.open"] + " – " + Loc["kim.screening." + P + "Applicable"]);
        // The click's MouseEventArgs is dropped; OnToggleOpen takes no argument.
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnToggleOpen));
        builder.AddContent(28, Loc[Open ? "kim.methods.close" : "kim.methods.open"]);
        builder.CloseElement();

        builder.CloseElement();

        // The body is only built while open, so a closed section has no inputs in the DOM and its
        // values live only in the parent.
        if (Open)
        {
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "kim-screen-description");
            builder.AddContent(31, Loc["kim.screening." + P + "Applicable.description"]);
            builder.CloseElement();

            if (HasExamples)
            {
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "class", "kim-note");
                builder.AddContent(34, Loc["kim.screening.examples"]);
                builder.AddContent(35, " ");
                builder.AddContent(36, Loc["kim.screening." + P + "Applicable.examples"]);
                builder.CloseElement();
            }

            builder.OpenElement(37, "label");
            builder.AddAttribute(38, "class", "kim-screen-check");
            builder.OpenElement(39, "input");
            builder.AddAttribute(40, "type", "checkbox");
            builder.AddAttribute(41, "class", "mma-check kim-screen-applicable");
            builder.AddAttribute(42, "data-method", Method);
            builder.AddAttribute(43, "checked", Applicable);
            builder.AddAttribute(44, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                (ChangeEventArgs e) => OnApplicable.InvokeAsync(e.Value is bool on && on)));
            builder.CloseElement();
            builder.OpenElement(45, "span");
            builder.AddContent(46, Loc["kim.screening.applicable"]);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(47, "h4");
            builder.AddAttribute(48, "class", "kim-group");
            builder.AddContent(49, Loc["kim.screening." + P + "Step1"]);
            builder.CloseElement();

            builder.OpenComponent<KimYesNo>(50);
            // Parameters go to KimYesNo by name, so these strings must match its property names,
            // or rendering fails at runtime.
            builder.AddComponentParameter(51, "QuestionKey", AppliesKey);
            builder.AddComponentParameter(52, "Value", Applies);
            builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<bool?>(this, OnApplies));
            builder.CloseComponent();

            builder.OpenElement(54, "label");
            builder.AddAttribute(55, "class", "kim-field");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "kim-legend");
            builder.AddContent(58, Loc["kim.screening." + P + "Tasks"]);
            builder.CloseElement();
            builder.OpenElement(59, "textarea");
            builder.AddAttribute(60, "class", "mma-input kim-screen-tasks");
            builder.AddAttribute(61, "rows", "2");
            builder.AddAttribute(62, "data-field", P + "Tasks");
            builder.AddAttribute(63, "value", BindConverter.FormatValue(Tasks));
            // Edits arrive through SetTasks, which trims and turns null into an empty string. The
            // box shows the trimmed text only if the parent passes that value back in Tasks.
            builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, SetTasks, Tasks));
            // This tells the diff that the browser updates value itself, so the bound Tasks is
            // compared against what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(65, "h4");
            builder.AddAttribute(66, "class", "kim-group");
            builder.AddContent(67, Loc["kim.screening." + P + "Step2"]);
            builder.CloseElement();

            builder.OpenElement(68, "p");
            builder.AddAttribute(69, "class", "kim-screen-question");
            builder.AddContent(70, Loc[QuestionKey]);
            builder.CloseElement();

            builder.AddContent(71, ChildContent);

            // A method that is neither needed nor entered shows no verdict, which matches the
            // "none" badge.
            if (Needed || Entered)
            {
                builder.OpenElement(72, "p");
                builder.AddAttribute(73, "class", "kim-screen-verdict");
                builder.AddAttribute(74, "data-needed", Needed ? "true" : "false");
                builder.AddContent(75, Loc[Needed ? "kim.screening.verdict.needed" : "kim.screening.verdict.notNeeded"]);
                builder.CloseElement();
            }

            // An existing assessment takes precedence, so the add button appears only when Needed
            // is on and Present is off.
            if (Present)
            {
                builder.OpenElement(76, "p");
                builder.AddAttribute(77, "class", "kim-note kim-screen-present");
                builder.AddContent(78, Loc["kim.screening.methodPresent"]);
                builder.CloseElement();
            }
            else if (Needed)
            {
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "type", "button");
                builder.AddAttribute(81, "class", "mma-btn mma-btn-primary kim-screen-add");
                builder.AddAttribute(82, "data-method", Method);
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAdd));
                builder.AddContent(84, Loc["kim.screening.addMethod"]);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }
}
