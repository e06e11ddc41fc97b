/*
 * Renders one method's outcome as a side panel. A title row with a hide button comes first. Below
 * it is either a row per sex, each with a score lamp, band word and compact KimScoreGauge, plus an
 * optional pair score, or a single message saying why there is no score. The hide button only
 * forwards clicks to the parent's OnHide callback, so the parent decides whether the panel is
 * shown.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim
{
    /// <summary>The KIM result panel for one method: a score and band lamp per sex with its calibrated-percentage bar,
    /// the pair score when there is one, or the reason there is no result.</summary>
    public class KimScorePanel : ComponentBase
    {
        /// <summary>
        /// Has no default, and rendering reads Outcome.State straight away, so the parent must
        /// always set it.
        /// </summary>
        [Parameter, EditorRequired]
        public KimMethodOutcome Outcome { get; set; }

        [Parameter, EditorRequired]
        public string Title { get; set; } = "";

        [Parameter]
        public EventCallback OnHide { get; set; }

        [Inject]
        private Services.LocService Loc { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "aside");
            __builder.AddAttribute(1, "class", "kim-score-panel");
            __builder.AddAttribute(2, "role", "complementary");
            __builder.AddAttribute(3, "aria-label", Loc["kim.panel.title"]);
            // The state's name, lower-cased, lets styles vary by outcome state.
            __builder.AddAttribute(4, "data-state", Outcome.State.ToString().ToLowerInvariant());
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "kim-panel-head");
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "kim-panel-title");
            __builder.AddContent(9, Title);
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\r\n        ");
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "type", "button");
            __builder.AddAttribute(13, "class", "kim-panel-hide");
            __builder.AddAttribute(14, "aria-label", Loc["kim.panel.hide"]);
            __builder.AddAttribute(15, "title", Loc["kim.panel.hide"]);
            // Wraps the parent's OnHide callback for the click; the mouse event arguments are not
            // passed on.
            __builder.AddAttribute<MouseEventArgs>(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnHide));
            __builder.AddMarkupContent(17, "×");
            __builder.CloseElement();
            __builder.CloseElement();
            if (Outcome.State == KimOutcomeState.Scored)
            {
                // The Result is read without a null check, so a Scored outcome must carry one.
                KimMethodResult result = Outcome.Result;
                // Each sex's row is a RenderFragment from Row added as content; the fragment
                // numbers its own frames from 0, separately from this method.
                __builder.AddContent(18, Row("kim-panel-men", "kim.results.men", result.Men, result.BandMen));
                __builder.AddContent(19, Row("kim-panel-women", "kim.results.women", result.Women, result.BandWomen));
                double? pair = result.Pair;
                // The pair row appears only when the result has a pair score, after both sex rows.
                if (pair.HasValue)
                {
                    __builder.OpenElement(20, "div");
                    __builder.AddAttribute(21, "class", "kim-panel-pair");
                    __builder.OpenElement(22, "span");
                    __builder.AddAttribute(23, "class", "kim-panel-label");
                    __builder.AddContent(24, Loc["kim.results.pair"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(25, "\r\n                ");
                    __builder.OpenElement(26, "span");
                    __builder.AddAttribute(27, "class", "kim-panel-pair-score");
                    __builder.AddContent(28, KimMethodScore.Points(pair.GetValueOrDefault()));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            else
            {
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "kim-panel-state");
                // Incomplete appends the missing-input text to its message, and any state other
                // than Incomplete or Invalid that reaches this branch shows the blank message.
                string text = Outcome.State switch
                {
                    KimOutcomeState.Incomplete => Loc["kim.results.incomplete"] + KimMethodScore.MissingText(Outcome, Loc),
                    KimOutcomeState.Invalid => Loc["kim.results.invalid"],
                    _ => Loc["kim.results.blank"],
                };
                __builder.AddContent(31, text);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        /// <summary>One sex's score in its band lamp, its label, the band's word and its compact bar.</summary>
        private RenderFragment Row(string css, string labelKey, double points, KimRiskBand band) => __builder =>
        {
            string score = KimMethodScore.Points(points);

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "kim-panel-row " + css);
            __builder.OpenElement(2, "span");
            __builder.AddAttribute(3, "class", "kim-panel-lamp kim-band-" + band);
            __builder.AddAttribute(4, "data-band", band);
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "kim-panel-ring");
            __builder.AddAttribute(7, "aria-hidden", "true");
            // Keying the ring by band makes Blazor replace the ring element when the band changes
            // instead of updating it in place. The score span below is keyed by its formatted text
            // the same way, so a new score gets a new element.
            __builder.SetKey($"ring-{band}");
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n                ");
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "kim-panel-score");
            __builder.SetKey("score-" + score);
            __builder.AddContent(11, score);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\r\n            ");
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "kim-panel-label");
            __builder.AddContent(15, Loc[labelKey]);
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n            ");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "kim-panel-band");
            __builder.AddContent(19, Loc[$"kim.band.{band}.label"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\r\n            ");
            // The gauge gets the same points and band as the lamp, with Compact set so it draws no
            // scale under the bar.
            __builder.OpenComponent<KimScoreGauge>(21);
            __builder.AddComponentParameter(22, "Value", points);
            __builder.AddComponentParameter(23, "Band", band);
            __builder.AddComponentParameter(24, "Compact", true);
            __builder.CloseComponent();
            __builder.CloseElement();
        };
    }
}
