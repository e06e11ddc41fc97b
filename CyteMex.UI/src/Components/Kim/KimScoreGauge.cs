/*
 * Draws one method value as a horizontal SVG bar split into coloured band segments, with boundary
 * ticks, a marker at the value and, unless Compact, a numeric scale underneath. The static
 * constructor samples KimRiskBands.Of once per type to build Segments, then Ticks from the segment
 * starts, and every render reuses both. The outer div exposes the value and band label as an ARIA
 * meter, while the SVG and the scale are hidden from assistive technology.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim
{
    /// <summary>Kim's calibrated-percentage bar: one method value (0 to 150) against the risk bands, with the value marked.
    /// A bar, not a dial, drawn in SVG without any charting component.</summary>
    public class KimScoreGauge : ComponentBase
    {
        /// <summary>
        /// The scale's upper end and the viewBox width, so one viewBox unit is one point.
        /// </summary>
        public const double Max = 150;

        /// <summary>The band segments, found by stepping through the scale one unit at a time, so the boundaries come from
        /// KimRiskBands itself.</summary>
        private static readonly IReadOnlyList<(double From, double To, KimRiskBand Band)> Segments;

        /// <summary>The break points worth naming on the bar: 0, the bands' lower bounds, and 150.</summary>
        private static readonly IReadOnlyList<double> Ticks;

        [Parameter, EditorRequired]
        public double Value { get; set; }

        [Parameter, EditorRequired]
        public KimRiskBand Band { get; set; }

        /// <summary>True drops the scale under the bar: the panel is too small for figures to fit (KimScorePanel).</summary>
        [Parameter]
        public bool Compact { get; set; }

        [Inject]
        private Services.LocService Loc { get; set; }

        /// <summary>The marker's start, in viewBox units, clamped so it stays within the bar.</summary>
        private double Position => double.IsNaN(Value) ? 0 : Math.Clamp(Value, 0, Max);

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "kim-gauge " + (Compact ? "kim-gauge-compact" : ""));
            __builder.AddAttribute(2, "role", "meter");
            __builder.AddAttribute(3, "aria-valuemin", "0");
            __builder.AddAttribute(4, "aria-valuemax", Max);
            __builder.AddAttribute(5, "aria-valuenow", Invariant(Value));
            __builder.AddAttribute(6, "aria-valuetext", Invariant(Value) + " — " + Loc[$"kim.band.{Band}.label"]);
            __builder.OpenElement(7, "svg");
            __builder.AddAttribute(8, "class", "kim-gauge-bar");
            __builder.AddAttribute(9, "viewBox", "0 0 " + Max + " 10");
            __builder.AddAttribute(10, "preserveAspectRatio", "none");
            __builder.AddAttribute(11, "aria-hidden", "true");
            __builder.AddAttribute(12, "focusable", "false");
            foreach (var segment in Segments)
            {
                __builder.OpenElement(13, "rect");
                __builder.AddAttribute(14, "class", "kim-gauge-seg kim-band-" + segment.Band);
                __builder.AddAttribute(15, "x", Invariant(segment.From));
                __builder.AddAttribute(16, "y", "0");
                __builder.AddAttribute(17, "width", Invariant(segment.To - segment.From));
                __builder.AddAttribute(18, "height", "10");
                __builder.CloseElement();
            }
            // Only interior boundaries get a tick line, since 0 and 150 are the bar's own edges.
            // Each line is 0.8 wide and starts 0.4 before its boundary, so it is centred on it.
            foreach (var tick in Ticks.Skip(1).SkipLast(1))
            {
                __builder.OpenElement(19, "rect");
                __builder.AddAttribute(20, "class", "kim-gauge-tick");
                __builder.AddAttribute(21, "x", Invariant(tick - 0.4));
                __builder.AddAttribute(22, "y", "0");
                __builder.AddAttribute(23, "width", "0.8");
                __builder.AddAttribute(24, "height", "10");
                __builder.CloseElement();
            }
            __builder.OpenElement(25, "rect");
            __builder.AddAttribute(26, "class", "kim-gauge-marker");
            // The marker is built centred on x = 0 and moved to Position by the style transform,
            // so its centre lands on the clamped value.
            __builder.AddAttribute(27, "x", "-1.5");
            __builder.AddAttribute(28, "y", "-1");
            __builder.AddAttribute(29, "width", "3");
            __builder.AddAttribute(30, "height", "12");
            __builder.AddAttribute(31, "style", "transform: translateX(" + Invariant(Position) + "px)");
            __builder.CloseElement();
            __builder.CloseElement();
            if (!Compact)
            {
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "kim-gauge-scale");
                __builder.AddAttribute(34, "aria-hidden", "true");
                foreach (var tick in Ticks)
                {
                    __builder.OpenElement(35, "span");
                    // Scale labels are placed by percentage of the bar's width: a tick at 25 sits
                    // at 25 / 150 * 100 = 16.7%.
                    __builder.AddAttribute(36, "style", "left: " + Invariant(tick / Max * 100) + "%");
                    __builder.AddContent(37, Invariant(tick));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        private static List<(double From, double To, KimRiskBand Band)> FindSegments()
        {
            var segments = new List<(double From, double To, KimRiskBand Band)>();
            var from = 0d;
            var current = KimRiskBands.Of(0);
            // Samples whole values 1 to 150 and starts a new segment wherever the band differs
            // from the previous one. If Of gives one band up to 24 and another from 25, the first
            // segment is (0, 25). A change between whole values lands on the next whole value, and
            // a band that recurs later gets a second segment.
            for (var value = 1d; value <= Max; value++)
            {
                var band = KimRiskBands.Of(value);
                if (band == current)
                {
                    continue;
                }

                segments.Add((from, value, current));
                from = value;
                current = band;
            }

            // Closes the last open segment at Max, so the segments cover 0 to 150 with no gaps.
            segments.Add((from, Max, current));
            return segments;
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator in SVG and CSS numbers. The
        /// format keeps at most one decimal, so 16.666 becomes 16.7 and 40 stays 40.
        /// </summary>
        private static string Invariant(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        static KimScoreGauge()
        {
            // Segments must be assigned first, because the tick list is derived from the segment
            // starts, skipping the first, which is always 0.
            Segments = FindSegments();
            var ticks = new List<double> { 0 };
            ticks.AddRange(Segments.Skip(1).Select(s => s.From));
            ticks.Add(Max);
            Ticks = ticks;
        }
    }
}
