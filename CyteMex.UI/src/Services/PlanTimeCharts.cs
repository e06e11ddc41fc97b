using System.Globalization;
using System.Net;
using System.Text;
using Soltelix.Core.Statistics;

namespace CyteMex.UI.Services;

/// <summary>Inline-SVG renderings of the plan-time capture panels: the scatter with the
/// fitted curves, the predicted-vs-measured check, the regression surface and the
/// partial-regression chart. Pure string builders, so they can be tested without a host.</summary>
public static class PlanTimeCharts
{
    /// <summary>
    /// The plot area is the viewBox minus these margins; Bottom is larger so the tick labels, the
    /// axis label and the legend row at y 286–291 all fit under the x-axis.
    /// </summary>
    private const double W = 480, H = 300;
    private const double Left = 56, Right = 16, Top = 16, Bottom = 64;
    private const int Samples = 60;
    /// <summary>
    /// Theta and Phi are in degrees and converted in Project; CX and CY sit at the centre of the
    /// 480×300 viewBox.
    /// </summary>
    private const double Theta = 35, Phi = 25, CX = 240, CY = 150, S = 170;
    private const int SurfaceSteps = 8;

    /// <summary>
    /// Invariant culture keeps the decimal point a '.', which SVG attribute values need in any UI
    /// locale; at most three decimals keeps the markup short.
    /// </summary>
    public static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>The colour of a regression form, so a curve reads the same colour
    /// wherever it appears.</summary>
    public static string ColorOf(RegressionForm f) => f switch
    {
        RegressionForm.Exponential => SddResultCharts.Palette[0],
        RegressionForm.Power => SddResultCharts.Palette[1],
        RegressionForm.Linear => SddResultCharts.Palette[2],
        RegressionForm.Logarithmic => SddResultCharts.Palette[3],
        _ => SddResultCharts.Palette[4],
    };

    private sealed record Scale(double Min, double Max)
    {
        /// <summary>
        /// Maps v linearly from [Min, Max] onto [from, to]. Passing a reversed target such as (H -
        /// Bottom, Top) flips the axis so larger values sit higher on screen. When the range is
        /// empty, every value lands on the midpoint instead of dividing by zero.
        /// </summary>
        public double To(double v, double from, double to) =>
            Max > Min ? from + (v - Min) / (Max - Min) * (to - from) : (from + to) / 2;
    }

    private static Scale Range(IEnumerable<double> values, bool includeZero)
    {
        // Non-finite values are dropped so one NaN or infinity cannot stretch or poison the axis.
        var finite = values.Where(double.IsFinite).ToList();
        if (includeZero) finite.Add(0);
        // With no usable values the axis still has the valid range [0, 1].
        if (finite.Count == 0) return new Scale(0, 1);
        var min = finite.Min();
        var max = finite.Max();
        // A single distinct value still gets a width of one unit. For example, {3} becomes [3, 4]
        // before padding.
        if (max <= min) max = min + 1;
        var pad = (max - min) * 0.05;
        // Each end is padded by 5% so points do not sit on the frame. For example, {3} gives
        // [2.95, 4.05]. When zero is included and nothing is negative, the lower end stays exactly
        // 0 with no padding.
        return new Scale(includeZero && min >= 0 ? 0 : min - pad, max + pad);
    }

    private static string Enc(string s) => WebUtility.HtmlEncode(s);

    /// <summary>The fixed axis frame plus ticks and axis labels.</summary>
    private static void Axes(StringBuilder sb, Scale xs, Scale ys, string xLabel, string yLabel)
    {
        var x0 = Left;
        var x1 = W - Right;
        var y0 = H - Bottom;
        var y1 = Top;
        sb.Append($"<line class=\"plantime-axis\" x1=\"{Num(x0)}\" y1=\"{Num(y0)}\" x2=\"{Num(x1)}\" y2=\"{Num(y0)}\" stroke=\"#8a94a6\" />");
        sb.Append($"<line class=\"plantime-axis\" x1=\"{Num(x0)}\" y1=\"{Num(y0)}\" x2=\"{Num(x0)}\" y2=\"{Num(y1)}\" stroke=\"#8a94a6\" />");
        // Five ticks on each axis, at 0, ¼, ½, ¾ and 1 of the padded range, with labels rounded to
        // two decimals.
        for (var i = 0; i <= 4; i++)
        {
            var xv = xs.Min + (xs.Max - xs.Min) * i / 4;
            var yv = ys.Min + (ys.Max - ys.Min) * i / 4;
            var px = xs.To(xv, x0, x1);
            var py = ys.To(yv, y0, y1);
            sb.Append($"<text class=\"plantime-tick\" x=\"{Num(px)}\" y=\"{Num(y0 + 14)}\" text-anchor=\"middle\" font-size=\"10\">{Num(Math.Round(xv, 2))}</text>");
            sb.Append($"<text class=\"plantime-tick\" x=\"{Num(x0 - 6)}\" y=\"{Num(py + 3)}\" text-anchor=\"end\" font-size=\"10\">{Num(Math.Round(yv, 2))}</text>");
        }
        sb.Append($"<text class=\"plantime-axis-label\" x=\"{Num((x0 + x1) / 2)}\" y=\"{Num(y0 + 30)}\" text-anchor=\"middle\" font-size=\"11\">{Enc(xLabel)}</text>");
        // After rotate(-90), the x coordinate runs along the original vertical axis with its sign
        // flipped. The negated midpoint of y0 and y1 therefore centres the label against the plot
        // height.
        sb.Append($"<text class=\"plantime-axis-label\" transform=\"rotate(-90)\" x=\"{Num(-(y0 + y1) / 2)}\" y=\"12\" text-anchor=\"middle\" font-size=\"11\">{Enc(yLabel)}</text>");
    }

    /// <summary>One observation. Included is a filled dot, excluded is a hollow ring, so
    /// whether a value counts is not a matter of colour alone. Data-attributes ride on
    /// the marker so a script or a test can read a point back out.</summary>
    private static void Point(StringBuilder sb, double px, double py, bool included) =>
        sb.Append($"<circle class=\"plantime-pt\" data-included=\"{(included ? "true" : "false")}\" "
            + $"{(included ? "fill=\"#1f2a37\"" : "fill=\"none\"")} stroke=\"#1f2a37\" stroke-width=\"1.5\" "
            + $"cx=\"{Num(px)}\" cy=\"{Num(py)}\" r=\"4\" />");

    /// <summary>The measured points with each successfully fitted equation drawn over
    /// them; the chosen one is drawn thicker.</summary>
    public static string ScatterSvg(IReadOnlyList<PlanTimeScatterPoint> points,
        IReadOnlyList<PlanTimeCurve> curves, string xLabel, string yLabel, string id = "plantime-scatter")
    {
        var xs = Range(points.Select(p => p.X), false);
        // Measured y always includes zero so the curves and points are read against a zero
        // baseline.
        var ys = Range(points.Select(p => p.Y), true);
        var x0 = Left;
        var x1 = W - Right;
        var y0 = H - Bottom;
        var y1 = Top;
        var sb = new StringBuilder();
        sb.Append($"<svg id=\"{Enc(id)}\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Num(W)} {Num(H)}\" width=\"100%\" role=\"img\" font-family=\"inherit\">");
        Axes(sb, xs, ys, xLabel, yLabel);

        // Only successful fits get a curve and a legend entry. The two loops must use the same
        // list so the legend matches the curves drawn.
        var fitted = curves.Where(c => c.Fit.Ok).ToList();
        foreach (var c in fitted)
        {
            var coords = new List<string>();
            for (var s = 0; s <= Samples; s++)
            {
                var x = xs.Min + (xs.Max - xs.Min) * s / Samples;
                var y = c.Fit.Predict(new[] { x });
                // Samples that are non-finite or outside the y-range are dropped, so a curve that
                // leaves the box cannot draw over the frame.
                if (!double.IsFinite(y) || y < ys.Min || y > ys.Max) continue;
                coords.Add(Num(xs.To(x, x0, x1)) + "," + Num(ys.To(y, y0, y1)));
            }
            // A polyline needs at least two points; a fitted curve entirely outside the box is
            // left out.
            if (coords.Count < 2) continue;
            sb.Append($"<polyline class=\"plantime-curve\" data-form=\"{c.Form}\" fill=\"none\" "
                + $"stroke=\"{ColorOf(c.Form)}\" stroke-width=\"{(c.Chosen ? "3" : "1.5")}\" "
                + $"points=\"{string.Join(' ', coords)}\" />");
        }
        // Points are drawn after the curves so they sit on top of them.
        foreach (var p in points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
            Point(sb, xs.To(p.X, x0, x1), ys.To(p.Y, y0, y1), p.Included);

        // the legend sits below the axis, one swatch and name per fitted form, so the
        // curve can be named without hovering.
        var lx = Left;
        foreach (var c in fitted)
        {
            sb.Append($"<rect class=\"plantime-legend-swatch\" x=\"{Num(lx)}\" y=\"{Num(286)}\" width=\"14\" height=\"3\" fill=\"{ColorOf(c.Form)}\" />");
            sb.Append($"<text class=\"plantime-legend\" x=\"{Num(lx + 18)}\" y=\"{Num(291)}\" font-size=\"10\">{Enc(c.Label)}</text>");
            // Advance by an estimated label width: 24 px for the swatch and gap, plus 5.5 px per
            // character, counting at most 18 characters. For example, a 10-character label moves
            // the next entry 79 px to the right.
            lx += 24 + Math.Min(c.Label.Length, 18) * 5.5;
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>Predicted against measured with the line of identity, so a point sitting
    /// on the diagonal is a perfect fit. Excluded points stay shown, hollow.</summary>
    public static string PredictedSvg(IReadOnlyList<PlanTimePredictedPoint> points,
        string xLabel, string yLabel, string id = "plantime-predicted")
    {
        // One shared range for predicted and measured keeps both axes at the same scale, so the
        // dashed diagonal really is predicted = measured.
        var rng = Range(points.SelectMany(p => new[] { p.Predicted, p.Measured }), true);
        var x0 = Left;
        var x1 = W - Right;
        var y0 = H - Bottom;
        var y1 = Top;
        var sb = new StringBuilder();
        sb.Append($"<svg id=\"{Enc(id)}\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Num(W)} {Num(H)}\" width=\"100%\" role=\"img\" font-family=\"inherit\">");
        Axes(sb, rng, rng, xLabel, yLabel);
        sb.Append($"<line class=\"plantime-diagonal\" x1=\"{Num(rng.To(rng.Min, x0, x1))}\" y1=\"{Num(rng.To(rng.Min, y0, y1))}\" "
            + $"x2=\"{Num(rng.To(rng.Max, x0, x1))}\" y2=\"{Num(rng.To(rng.Max, y0, y1))}\" stroke=\"#8a94a6\" stroke-dasharray=\"4 3\" />");
        foreach (var p in points.Where(p => double.IsFinite(p.Predicted) && double.IsFinite(p.Measured)))
            Point(sb, rng.To(p.Predicted, x0, x1), rng.To(p.Measured, y0, y1), p.Included);
        sb.Append("</svg>");
        return sb.ToString();
    }

    // ---------------- 3D ----------------
    //
    // Hand projected: the unit cube, centred, turned by Theta about the vertical and
    // tilted by Phi, then scaled by S around (CX, CY). Each element carries its cube
    // coordinates in data-attributes so it can be re-projected.

    private static (double X, double Y) Project(double u, double v, double w)
    {
        var theta = Theta * Math.PI / 180;
        var phi = Phi * Math.PI / 180;
        // The cube is shifted to be centred on the origin so the rotation turns it about its own
        // middle.
        u -= 0.5; v -= 0.5; w -= 0.5;
        var xt = u * Math.Cos(theta) - v * Math.Sin(theta);
        var yt = u * Math.Sin(theta) + v * Math.Cos(theta);
        var h = w * Math.Cos(phi) + yt * Math.Sin(phi);
        // SVG y grows downward, so height is subtracted from CY.
        return (CX + S * xt, CY - S * h);
    }

    private static (double X, double Y) Project((double, double, double) p) => Project(p.Item1, p.Item2, p.Item3);

    /// <summary>
    /// Four fixed decimals in invariant culture, so the data-attributes parse the same way in every
    /// locale.
    /// </summary>
    private static string Cube((double, double, double) p) =>
        string.Create(CultureInfo.InvariantCulture, $"{p.Item1:0.0000} {p.Item2:0.0000} {p.Item3:0.0000}");

    private static void Line(StringBuilder sb, string cls, string extra, (double, double, double) a, (double, double, double) b)
    {
        var (x1, y1) = Project(a);
        var (x2, y2) = Project(b);
        sb.Append($"<line class=\"{cls}\"{extra} data-a=\"{Cube(a)}\" data-b=\"{Cube(b)}\" "
            + $"x1=\"{Num(x1)}\" y1=\"{Num(y1)}\" x2=\"{Num(x2)}\" y2=\"{Num(y2)}\" />");
    }

    private static void Text(StringBuilder sb, string cls, (double, double, double) at, double dx, double dy,
        string anchor, int size, string content)
    {
        var (x, y) = Project(at);
        sb.Append($"<text class=\"{cls}\" data-p=\"{Cube(at)}\" data-dx=\"{Num(dx)}\" data-dy=\"{Num(dy)}\" "
            + $"x=\"{Num(x + dx)}\" y=\"{Num(y + dy)}\" text-anchor=\"{anchor}\" font-size=\"{size}\">{content}</text>");
    }

    private static void Point(StringBuilder sb, (double, double, double) at, bool included)
    {
        var (x, y) = Project(at);
        sb.Append($"<circle class=\"plantime-pt\" data-included=\"{(included ? "true" : "false")}\" data-p=\"{Cube(at)}\" "
            + $"{(included ? "fill=\"#1f2a37\"" : "fill=\"none\"")} stroke=\"#1f2a37\" stroke-width=\"1.5\" "
            + $"cx=\"{Num(x)}\" cy=\"{Num(y)}\" r=\"4\" />");
    }

    /// <summary>The parameter range [T0, T1] of the segment from ya to yb that lies within
    /// [min, max], or null when none of it does, so a grid line is cut at the box.</summary>
    private static (double T0, double T1)? ClipY(double ya, double yb, double min, double max)
    {
        // keep ya + t(yb - ya) for t in [0, 1], intersected with min <= y <= max.
        var a = 0.0;
        var b = 1.0;
        foreach (var (s, e) in new[] { (ya - min, yb - min), (max - ya, max - yb) })
        {
            if (s < 0 && e < 0) return null;
            if (s < 0) a = Math.Max(a, s / (s - e));
            else if (e < 0) b = Math.Min(b, s / (s - e));
        }
        // If a > b, the parts inside the lower bound and inside the upper bound do not overlap, so
        // nothing is drawn.
        return a <= b ? (a, b) : null;
    }

    /// <summary>The measured points over a two-variable fitted surface drawn as a grid.
    /// Each grid edge is clipped to the y-range so the grid stays inside the box, and a
    /// residual line joins each point to the surface.</summary>
    public static string SurfaceSvg(IReadOnlyList<PlanTimeSurfacePoint> points, RegressionFit fit,
        string x1Label, string x2Label, string yLabel, string id = "plantime-surface")
    {
        // Non-finite rows are removed once up front, so the ranges, the sort order and the markers
        // all use the same set of points.
        var pts = points.Where(p => double.IsFinite(p.X1) && double.IsFinite(p.X2) && double.IsFinite(p.Y)).ToList();
        var xs1 = Range(pts.Select(p => p.X1), false);
        var xs2 = Range(pts.Select(p => p.X2), false);
        var ys = Range(pts.Select(p => p.Y), true);

        // These map data values into cube coordinates 0..1, which Project then turns into screen
        // positions.
        double Px(double x1) => xs1.To(x1, 0, 1);
        double Py(double x2) => xs2.To(x2, 0, 1);
        double Pz(double y) => ys.To(y, 0, 1);

        var sb = new StringBuilder();
        sb.Append($"<svg id=\"{Enc(id)}\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Num(W)} {Num(H)}\" "
            + $"width=\"100%\" role=\"img\" font-family=\"inherit\" data-rotatable=\"true\" "
            + $"style=\"touch-action:none;cursor:grab\">");

        (double, double, double) A = (0, 0, 0), B = (1, 0, 0), C = (0, 1, 0), D = (0, 1, 1);
        Line(sb, "plantime-axis3d", " data-axis=\"x1\" stroke=\"#8a94a6\"", A, B);
        Line(sb, "plantime-axis3d", " data-axis=\"x2\" stroke=\"#8a94a6\"", A, C);
        // The y-axis stands vertically at the back-left corner (0, 1, ·). The tick labels and the
        // y label hang off C and D.
        Line(sb, "plantime-axis3d", " data-axis=\"t\" stroke=\"#8a94a6\"", C, D);
        Text(sb, "plantime-tick", A, 4, 14, "start", 10, Num(Math.Round(xs1.Min, 2)));
        Text(sb, "plantime-tick", B, 0, 14, "middle", 10, Num(Math.Round(xs1.Max, 2)));
        Text(sb, "plantime-axis-label", (0.5, 0, 0), 0, 30, "middle", 11, Enc(x1Label));
        Text(sb, "plantime-tick", A, -6, 4, "end", 10, Num(Math.Round(xs2.Min, 2)));
        Text(sb, "plantime-tick", C, -6, 12, "end", 10, Num(Math.Round(xs2.Max, 2)));
        Text(sb, "plantime-axis-label", (0, 0.5, 0), -10, 6, "end", 11, Enc(x2Label));
        Text(sb, "plantime-tick", C, -6, -2, "end", 10, Num(Math.Round(ys.Min, 2)));
        Text(sb, "plantime-tick", D, -6, 3, "end", 10, Num(Math.Round(ys.Max, 2)));
        Text(sb, "plantime-axis-label", D, -6, -10, "end", 11, Enc(yLabel));

        // This pattern also covers a null fit, in which case only the axes and the points are
        // drawn.
        if (fit is { Ok: true })
        {
            // grid over the fitted surface, pale so the points stay the thing to look at.
            double X1(int idx) => xs1.Min + (xs1.Max - xs1.Min) * idx / SurfaceSteps;
            double X2(int idx) => xs2.Min + (xs2.Max - xs2.Min) * idx / SurfaceSteps;

            // Draws one grid edge between two (x1, x2) corners. The edge is evaluated on the
            // fitted surface and cut to the y-range where it leaves the box.
            void Cube(double x1a, double x2a, double x1b, double x2b)
            {
                var ya = fit.Predict(new[] { x1a, x2a });
                var yb = fit.Predict(new[] { x1b, x2b });
                if (!double.IsFinite(ya) || !double.IsFinite(yb)) return;
                if (ClipY(ya, yb, ys.Min, ys.Max) is not { } clip) return;
                var (t0, t1) = clip;
                // The clip parameters are applied to x1, x2 and y alike, because the clipped edge
                // is a straight piece between the two corner predictions.
                var p0 = (Px(x1a + (x1b - x1a) * t0), Py(x2a + (x2b - x2a) * t0), Pz(ya + (yb - ya) * t0));
                var p1 = (Px(x1a + (x1b - x1a) * t1), Py(x2a + (x2b - x2a) * t1), Pz(ya + (yb - ya) * t1));
                Line(sb, "plantime-surface-line", $" stroke=\"{ColorOf(RegressionForm.MultipleLinear)}\" stroke-opacity=\"0.6\"", p0, p1);
            }

            // along x1, drawn at each x2.
            for (var i = 0; i <= SurfaceSteps; i++)
                Cube(xs1.Min, X2(i), xs1.Max, X2(i));
            // along x2, drawn at each x1.
            for (var i = 0; i <= SurfaceSteps; i++)
                Cube(X1(i), xs2.Min, X1(i), xs2.Max);
        }

        // back first: descending x2, then ascending x1.
        var ordered = pts.OrderByDescending(p => Py(p.X2)).ThenBy(p => Px(p.X1)).ToList();
        if (fit is { Ok: true })
        {
            // residual lines from each point to the surface, then the points last so they
            // always read as the observations.
            foreach (var p in ordered)
            {
                var fitted = fit.Predict(new[] { p.X1, p.X2 });
                if (!double.IsFinite(fitted)) continue;
                // A residual is skipped when its surface end falls outside the box; the point
                // itself is still drawn.
                if (fitted < ys.Min || fitted > ys.Max) continue;
                Line(sb, "plantime-residual", $" data-included=\"{(p.Included ? "true" : "false")}\" "
                    + "stroke=\"#1f2a37\" stroke-dasharray=\"3 2\"",
                    (Px(p.X1), Py(p.X2), Pz(p.Y)),
                    (Px(p.X1), Py(p.X2), Pz(fitted)));
            }
        }
        foreach (var p in ordered)
            Point(sb, (Px(p.X1), Py(p.X2), Pz(p.Y)), p.Included);
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>The partial regression of y on one independent variable, with the
    /// regression line through it, so how x1 or x2 enters the equation is readable on
    /// its own.</summary>
    public static string PartialSvg(IReadOnlyList<PlanTimeScatterPoint> points,
        double intercept, double slope, string xLabel, string yLabel, string id)
    {
        var xs = Range(points.Select(p => p.X), false);
        var ys = Range(points.Select(p => p.Y), true);
        var x0 = Left;
        var x1 = W - Right;
        var y0 = H - Bottom;
        var y1 = Top;
        var sb = new StringBuilder();
        sb.Append($"<svg id=\"{Enc(id)}\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {Num(W)} {Num(H)}\" width=\"100%\" role=\"img\" font-family=\"inherit\">");
        Axes(sb, xs, ys, xLabel, yLabel);
        var coords = new List<string>();
        for (var s = 0; s <= Samples; s++)
        {
            var x = xs.Min + (xs.Max - xs.Min) * s / Samples;
            // The line is the straight intercept + slope·x, sampled and clipped to the y-range
            // just as the scatter curves are.
            var y = intercept + slope * x;
            if (!double.IsFinite(y) || y < ys.Min || y > ys.Max) continue;
            coords.Add(Num(xs.To(x, x0, x1)) + "," + Num(ys.To(y, y0, y1)));
        }
        if (coords.Count >= 2)
        {
            sb.Append($"<polyline class=\"plantime-curve\" data-form=\"{RegressionForm.MultipleLinear}\" fill=\"none\" "
                + $"stroke=\"{ColorOf(RegressionForm.MultipleLinear)}\" stroke-width=\"2\" points=\"{string.Join(' ', coords)}\" />");
        }
        foreach (var p in points.Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)))
            Point(sb, xs.To(p.X, x0, x1), ys.To(p.Y, y0, y1), p.Included);
        sb.Append("</svg>");
        return sb.ToString();
    }
}
