/*
 * Renders the summary of all KIM method outcomes as a table with one row per method, followed by a
 * reference card for every risk band. A scored row shows the men's and women's points and band,
 * the pair points when present, and advice for the more severe of the two bands. Any other outcome
 * gets a single message cell instead. Current() collects the bands of the scored rows so the
 * matching cards are marked as current. With no outcomes, only a hint paragraph is rendered, with
 * neither the table nor the band cards.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim
{
    /// <summary>The KIM results: the per-method outcomes and the risk-band table.</summary>
    public class KimResultsPanel : ComponentBase
    {
        /// <summary>
        /// Defaults to a KimResults built from an empty outcome array rather than null, so
        /// BuildRenderTree and Current() can read Results.Methods without a null check.
        /// </summary>
        [Parameter, EditorRequired]
        public KimResults Results { get; set; } = new KimResults(Array.Empty<KimMethodOutcome>());

        [Inject]
        private Services.LocService Loc { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Sequence numbers are fixed per source position, even inside loops, so Blazor's diff
            // matches repeated rows and cards by position; renumbering them changes how updates
            // are applied.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "kim-results");
            if (Results.Methods.Count == 0)
            {
                __builder.OpenElement(2, "p");
                __builder.AddAttribute(3, "class", "mma-empty-hint");
                __builder.AddContent(4, Loc["kim.results.noMethods"]);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(5, "table");
                __builder.AddAttribute(6, "class", "kim-results-table");
                __builder.OpenElement(7, "thead");
                __builder.OpenElement(8, "tr");
                __builder.OpenElement(9, "th");
                __builder.AddContent(10, Loc["kim.results.method"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(11, "\r\n                    ");
                __builder.OpenElement(12, "th");
                __builder.AddContent(13, Loc["kim.results.men"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(14, "\r\n                    ");
                __builder.OpenElement(15, "th");
                __builder.AddContent(16, Loc["kim.results.women"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(17, "\r\n                    ");
                __builder.OpenElement(18, "th");
                __builder.AddAttribute(19, "class", "kim-advice-head");
                __builder.AddContent(20, Loc["kim.results.advice"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(21, "\r\n            ");
                __builder.OpenElement(22, "tbody");
                // Rows follow the order of Results.Methods, and the method's value goes into
                // data-method so a row can be selected by method.
                foreach (KimMethodOutcome outcome in Results.Methods)
                {
                    __builder.OpenElement(23, "tr");
                    __builder.AddAttribute(24, "data-method", outcome.Method);
                    __builder.OpenElement(25, "td");
                    __builder.AddAttribute(26, "class", "kim-results-name");
                    // The key lower-cases the method's name with the invariant culture, so it is
                    // the same under every UI culture; a method whose name prints as Abc looks up
                    // kim.abc.title.
                    __builder.AddContent(27, Loc["kim." + outcome.Method.ToString().ToLowerInvariant() + ".title"]);
                    __builder.CloseElement();
                    // A result is used only when the state is Scored. A Scored outcome whose
                    // Result is null falls through to the state checks below, matches neither
                    // Invalid nor Incomplete, and renders the blank message cell.
                    KimMethodResult result = outcome.State == KimOutcomeState.Scored ? outcome.Result : null;
                    if (result != null)
                    {
                        __builder.OpenElement(28, "td");
                        // The band's enum name is appended to the class, giving one
                        // kim-band-<name> class per band; the women's cell and the band cards use
                        // the same pattern.
                        __builder.AddAttribute(29, "class", "kim-men kim-band kim-band-" + result.BandMen);
                        __builder.OpenElement(30, "span");
                        __builder.AddAttribute(31, "class", "kim-score");
                        __builder.AddContent(32, KimMethodScore.Points(result.Men));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(33, "\r\n                                ");
                        __builder.OpenElement(34, "span");
                        __builder.AddAttribute(35, "class", "kim-band-label");
                        __builder.AddContent(36, Loc[string.Format("kim.band.{0}.label", result.BandMen)]);
                        __builder.CloseElement();
                        // The pair score, when the result has one, goes inside the men's cell
                        // rather than a column of its own, so the table keeps its four columns.
                        double? pair = result.Pair;
                        if (pair.HasValue)
                        {
                            double paresParaOPar = pair.GetValueOrDefault();
                            __builder.OpenElement(37, "span");
                            __builder.AddAttribute(38, "class", "kim-pair");
                            __builder.AddContent(39, Loc["kim.results.pair"]);
                            __builder.AddContent(40, ": ");
                            __builder.AddContent(41, KimMethodScore.Points(paresParaOPar));
                            __builder.CloseElement();
                        }
                        // Closes the men's cell after the optional pair span, so that span stays
                        // inside it.
                        __builder.CloseElement();
                        __builder.AddMarkupContent(42, "\r\n                            ");
                        __builder.OpenElement(43, "td");
                        __builder.AddAttribute(44, "class", "kim-women kim-band kim-band-" + result.BandWomen);
                        __builder.OpenElement(45, "span");
                        __builder.AddAttribute(46, "class", "kim-score");
                        __builder.AddContent(47, KimMethodScore.Points(result.Women));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(48, "\r\n                                ");
                        __builder.OpenElement(49, "span");
                        __builder.AddAttribute(50, "class", "kim-band-label");
                        __builder.AddContent(51, Loc[string.Format("kim.band.{0}.label", result.BandWomen)]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(52, "\r\n                            ");
                        __builder.OpenElement(53, "td");
                        __builder.AddAttribute(54, "class", "kim-advice");
                        // Advice is keyed by the higher of the two bands from Higher, so one
                        // advice cell covers both sexes.
                        __builder.AddContent(55, Loc[$"kim.band.{Higher(result)}.advice"]);
                        __builder.CloseElement();
                        __builder.CloseElement();
                        // The scored branch closes its own row just above and skips the shared
                        // CloseElement after the state cells; without this continue, one element
                        // too many would be closed and the tree would be unbalanced.
                        continue;
                    }
                    // Each non-scored row gets one cell spanning three columns in place of the
                    // men, women and advice cells, so the row still fills the four-column header.
                    if (outcome.State == KimOutcomeState.Invalid)
                    {
                        __builder.OpenElement(56, "td");
                        __builder.AddAttribute(57, "colspan", "3");
                        __builder.AddAttribute(58, "class", "kim-invalid");
                        __builder.AddContent(59, Loc["kim.results.invalid"]);
                        __builder.CloseElement();
                    }
                    else if (outcome.State == KimOutcomeState.Incomplete)
                    {
                        __builder.OpenElement(60, "td");
                        __builder.AddAttribute(61, "colspan", "3");
                        __builder.AddAttribute(62, "class", "kim-incomplete");
                        __builder.AddContent(63, Loc["kim.results.incomplete"]);
                        // The text from KimMethodScore.MissingText follows the incomplete message
                        // as a second content node in the same cell.
                        __builder.AddContent(64, KimMethodScore.MissingText(outcome, Loc));
                        __builder.CloseElement();
                    }
                    else
                    {
                        // Any other state, including a Scored outcome without a result, shows the
                        // blank message.
                        __builder.OpenElement(65, "td");
                        __builder.AddAttribute(66, "colspan", "3");
                        __builder.AddAttribute(67, "class", "kim-blank");
                        __builder.AddContent(68, Loc["kim.results.blank"]);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                // Closes the tbody and then the table; the band section is a sibling of the table
                // inside the outer div.
                __builder.CloseElement();
                __builder.CloseElement();
                HashSet<KimRiskBand> current = Current();
                __builder.OpenElement(69, "section");
                __builder.AddAttribute(70, "class", "kim-bands");
                __builder.OpenElement(71, "p");
                __builder.AddAttribute(72, "class", "kim-bands-intro");
                __builder.AddContent(73, Loc["kim.results.bandTable"]);
                __builder.CloseElement();
                // Cards cover every declared KimRiskBand in declaration order, whether or not any
                // method landed in that band.
                foreach (KimRiskBand kimRiskBand in Enum.GetValues<KimRiskBand>())
                {
                    __builder.OpenElement(74, "div");
                    __builder.AddAttribute(75, "class", "kim-band-card kim-band kim-band-" + kimRiskBand);
                    __builder.AddAttribute(76, "data-band", kimRiskBand);
                    // data-current is always written as true or false. aria-current gets null for
                    // a band that is not current, and Blazor leaves out an attribute whose value
                    // is null, so only current cards carry aria-current.
                    __builder.AddAttribute(77, "data-current", current.Contains(kimRiskBand) ? "true" : "false");
                    __builder.AddAttribute(78, "aria-current", current.Contains(kimRiskBand) ? "true" : null);
                    __builder.OpenElement(79, "div");
                    __builder.AddAttribute(80, "class", "kim-band-card-head");
                    __builder.OpenElement(81, "span");
                    __builder.AddAttribute(82, "class", "kim-band-range");
                    // Each card's texts are looked up under keys built from the band's enum name:
                    // kim.band.<name>.range, the bare kim.band.<name>, .probability, .consequences
                    // and .measures.
                    __builder.AddContent(83, Loc[string.Format("kim.band.{0}.range", kimRiskBand)]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(84, "\r\n                        ");
                    __builder.OpenElement(85, "span");
                    __builder.AddAttribute(86, "class", "kim-band-intensity");
                    __builder.AddContent(87, Loc["kim.results.bandTable.intensity"]);
                    __builder.AddContent(88, ": ");
                    __builder.AddContent(89, Loc[string.Format("kim.band.{0}", kimRiskBand)]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(90, "\r\n                    ");
                    __builder.OpenElement(91, "dl");
                    __builder.AddAttribute(92, "class", "kim-band-facts");
                    __builder.OpenElement(93, "dt");
                    __builder.AddContent(94, Loc["kim.results.bandTable.probability"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(95, "\r\n                        ");
                    __builder.OpenElement(96, "dd");
                    __builder.AddContent(97, Loc[string.Format("kim.band.{0}.probability", kimRiskBand)]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(98, "\r\n                        ");
                    __builder.OpenElement(99, "dt");
                    __builder.AddContent(100, Loc["kim.results.bandTable.consequences"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(101, "\r\n                        ");
                    __builder.OpenElement(102, "dd");
                    __builder.AddContent(103, Loc[string.Format("kim.band.{0}.consequences", kimRiskBand)]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(104, "\r\n                        ");
                    __builder.OpenElement(105, "dt");
                    __builder.AddContent(106, Loc["kim.results.bandTable.measures"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(107, "\r\n                        ");
                    __builder.OpenElement(108, "dd");
                    __builder.AddContent(109, Loc[string.Format("kim.band.{0}.measures", kimRiskBand)]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        /// <summary>
        /// Compares the enum values by their underlying numbers, so the band with the larger value
        /// wins. On a tie BandWomen is returned, which is the same band.
        /// </summary>
        private static KimRiskBand Higher(KimMethodResult r) => r.BandMen > r.BandWomen ? r.BandMen : r.BandWomen;

        /// <summary>The bands of every calculated method, the men's and the women's both.</summary>
        private HashSet<KimRiskBand> Current()
        {
            // A set makes a band reached by several methods, or by both sexes of one method, count
            // once; bands (A, B) and (B, C) give {A, B, C}.
            var bands = new HashSet<KimRiskBand>();
            foreach (KimMethodOutcome outcome in Results.Methods)
            {
                // Uses the same test as the table, Scored with a non-null Result, so the marked
                // cards match exactly the bands shown in scored rows.
                if (outcome.State != KimOutcomeState.Scored || outcome.Result == null)
                {
                    continue;
                }

                bands.Add(outcome.Result.BandMen);
                bands.Add(outcome.Result.BandWomen);
            }
            return bands;
        }
    }
}
