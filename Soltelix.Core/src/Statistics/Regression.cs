/*
 * Fits one of five regression forms to a list of observations and packages coefficients and fit
 * statistics into a RegressionFit. Fit filters the points, then either hands them to the
 * normal-equation multiple fit or checks the log domains and passes the single-x values to Simple.
 * Simple runs least squares on transformed values and back-transforms the intercept. Both paths
 * measure S and the mean relative deviation through Scatter against the original y values, and
 * Solve does the linear algebra for the multiple fit. Bad input comes back as a failed
 * RegressionFit with a status and a short reason; only an unknown form throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soltelix.Core.Statistics;

/// <summary>
/// Regression methods. All math, no DB/UI. Every form returns a
/// <see cref="RegressionFit"/> with the coefficients, R, R², the standard error
/// <c>S</c> and the mean relative deviation in percent.
/// </summary>
public static class Regression
{
    /// <summary>Fits <paramref name="form"/> to the points whose values are all
    /// finite.</summary>
    public static RegressionFit Fit(RegressionForm form,
                                    IReadOnlyList<RegressionPoint> points)
    {
        // A null point, a non-finite y, an empty X or any non-finite x drops the point silently,
        // and N on the result counts only the points that remain.
        var pts = points.Where(p => p != null
            && double.IsFinite(p.Y)
            && p.X.Length > 0
            && p.X.All(double.IsFinite)).ToList();

        // The multiple form does its own size checks, so it branches off before the three-point
        // minimum below.
        if (form == RegressionForm.MultipleLinear)
            return FitMultiple(pts);

        int n = pts.Count;
        if (n < 3)
            return RegressionFit.Failed(form, RegressionStatus.TooFewPoints,
                $"n: {n}/3", n);

        // Simple forms use only the first x of each point and ignore any further predictors.
        var xs = pts.Select(p => p.X[0]).ToArray();
        var ys = pts.Select(p => p.Y).ToArray();

        // Power and Logarithmic take logs of x, and Power and Exponential take logs of y. A
        // non-positive value there fails the whole fit instead of being filtered, and the reason
        // counts such values, e.g. "x<=0: 2".
        if (form is RegressionForm.Power or RegressionForm.Logarithmic)
        {
            int badX = xs.Count(x => x <= 0);
            if (badX > 0) return RegressionFit.Failed(form, RegressionStatus.NotApplicable, $"x<=0: {badX}", n);
        }
        if (form is RegressionForm.Power or RegressionForm.Exponential)
        {
            int badY = ys.Count(y => y <= 0);
            if (badY > 0) return RegressionFit.Failed(form, RegressionStatus.NotApplicable, $"y<=0: {badY}", n);
        }

        // Each form supplies the x and y transforms, the back-transform of the intercept and the
        // model built from (a, b). For Power, ln y = ln a + b·ln x, so the fitted intercept is
        // exponentiated into a.
        return form switch
        {
            RegressionForm.Linear => Simple(form, xs, ys, x => x, y => y, a => a, (a, b) => x => a + b * x),
            RegressionForm.Power =>
                Simple(form, xs, ys, System.Math.Log, System.Math.Log, System.Math.Exp,
                       (a, b) => x => a * System.Math.Pow(x, b)),
            RegressionForm.Logarithmic =>
                Simple(form, xs, ys, System.Math.Log, y => y, a => a, (a, b) => x => a + b * System.Math.Log(x)),
            RegressionForm.Exponential =>
                Simple(form, xs, ys, x => x, System.Math.Log, System.Math.Exp,
                       (a, b) => x => a * System.Math.Exp(b * x)),
            _ => throw new ArgumentOutOfRangeException(nameof(form)),
        };
    }

    /// OLS in the TRANSFORMED coordinates (Power/Exponential included): a
    /// linearization followed by OLS. <c>S</c> is measured on the original
    /// values through the back-transformed model.
    private static RegressionFit Simple(RegressionForm form, double[] xs, double[] ys,
                                        Func<double, double> tx, Func<double, double> ty,
                                        Func<double, double> backA,
                                        Func<double, double, Func<double, double>> model)
    {
        int n = xs.Length;
        var tX = xs.Select(tx).ToArray();
        var tY = ys.Select(ty).ToArray();
        double meanX = tX.Average();
        double meanY = tY.Average();
        // Centered sums of squares and cross-products of the transformed values.
        double sxx = 0, sxy = 0, syy = 0;
        for (int i = 0; i < n; i++)
        {
            sxx += (tX[i] - meanX) * (tX[i] - meanX);
            sxy += (tX[i] - meanX) * (tY[i] - meanY);
            syy += (tY[i] - meanY) * (tY[i] - meanY);
        }
        // Constant transformed x = degenerate slope fit.
        if (tX.Max() - tX.Min() <= 1e-12 * Math.Max(1d, Math.Abs(meanX)))
            return RegressionFit.Failed(form, RegressionStatus.Degenerate, "x-distinct", n);

        // Ordinary least squares in transformed space. For points (1,2), (2,4), (3,6): sxx = 2,
        // sxy = 4, b1 = 2, b0 = 4 − 2·2 = 0.
        var b1 = sxy / sxx;
        var b0 = meanY - b1 * meanX;
        // R is the signed correlation in the transformed coordinates.
        double r = syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0d;

        // Coefficients hold {a, b} of the untransformed equation, while R and R2 still describe
        // the transformed fit.
        double a = backA(b0);
        var predict = model(a, b1);
        // Each x is wrapped in a one-element array to match Scatter's multi-predictor signature;
        // two coefficients are charged against the degrees of freedom.
        var (s, d) = Scatter(xs.Select(x => new[] { x }).ToArray(), ys, p => predict(p[0]), 2);
        return new RegressionFit(p => predict(p[0])) { Form = form, Status = RegressionStatus.Ok,
            Coefficients = [a, b1], N = n, R = r, R2 = r * r, S = s, MeanRelativeDeviationPercent = d };
    }

    /// Multiple linear — y = a + Σ bₖ·xₖ, solved from the normal equations.
    /// <see cref="RegressionFit.Coefficients"/> carries {a, b₁ …}.
    private static RegressionFit FitMultiple(List<RegressionPoint> pts)
    {
        // k is taken from the first point, and any point with a different count is rejected below.
        // A single predictor fails here as NotApplicable.
        int k = pts.Count == 0 ? 0 : pts[0].X.Length;
        if (k < 2)
            return RegressionFit.Failed(RegressionForm.MultipleLinear, RegressionStatus.NotApplicable,
                $"k: {k}/2", pts.Count);
        if (pts.Any(p => p.X.Length != k))
            return RegressionFit.Failed(RegressionForm.MultipleLinear, RegressionStatus.NotApplicable,
                $"k: {k}/2", pts.Count);

        int n = pts.Count;
        // Needs one more point than the k + 1 unknowns, so n − P is at least 1; for example, k = 2
        // needs 4 points.
        if (n < k + 2)
            return RegressionFit.Failed(RegressionForm.MultipleLinear, RegressionStatus.TooFewPoints,
                $"n: {n}/{k + 2}", n);

        int P = k + 1;                      // intercept + one coefficient per predictor
        var normal = new double[P, P];
        var moment = new double[P];
        // Accumulates XᵀX in normal and Xᵀy in moment, with a leading 1 in each row for the
        // intercept column.
        foreach (var pt in pts)
        {
            var row = new double[P];
            row[0] = 1;
            for (int i = 0; i < k; i++) row[1 + i] = pt.X[i];
            for (int i = 0; i < P; i++)
            {
                moment[i] += row[i] * pt.Y;
                for (int j = 0; j < P; j++) normal[i, j] += row[i] * row[j];
            }
        }
        // Null means the normal matrix is numerically singular, e.g. collinear predictors or a
        // constant predictor column.
        double[]? coef = Solve(normal, moment);
        if (coef == null)
            return RegressionFit.Failed(RegressionForm.MultipleLinear, RegressionStatus.Degenerate, "singular", n);

        var xs = pts.Select(p => p.X).ToArray();
        var ys = pts.Select(p => p.Y).ToArray();
        double yMean = ys.Average();
        double total = ys.Sum(y => (y - yMean) * (y - yMean));
        double residual = 0;
        for (int i = 0; i < n; i++) residual += Math.Pow(ys[i] - evaluate(xs[i]), 2);
        // R2 = 1 − SSE/SST, clamped at zero; when all y are equal, SST is 0 and R2 is reported as
        // 0.
        double r2 = total > 0 ? Math.Max(0, 1 - residual / total) : 0;

        // The i < x.Length guard lets a shorter array passed to Predict evaluate, with the missing
        // predictors contributing nothing.
        double evaluate(double[] x)              // a + Σ bᵢxᵢ
        {
            double sum = coef[0];
            for (int i = 0; i < k && i < x.Length; i++) sum += coef[1 + i] * x[i];
            return sum;
        }

        // P counts the intercept as well as the slopes when degrees of freedom are taken.
        var (s, d) = Scatter(xs, ys, evaluate, P);
        // R is the multiple correlation, the root of R2.
        double rLinear = Math.Sqrt(r2);
        return new RegressionFit(evaluate) { Form = RegressionForm.MultipleLinear, Status = RegressionStatus.Ok,
            Coefficients = coef, N = n, R = rLinear, R2 = r2, S = s, MeanRelativeDeviationPercent = d };
    }

    /// S = sqrt(Σe² / (n−p)), the standard error of the estimate (0 when n ≤ p).
    /// Also returns d, the mean relative deviation in percent over the points
    /// with y ≠ 0.
    private static (double S, double MeanRelativeDeviationPercent) Scatter(
        double[][] xs, double[] ys, Func<double[], double> f, int coefficients)
    {
        int n = ys.Length;
        double sse = 0, relSum = 0;
        int nonZero = 0;
        for (int i = 0; i < n; i++)
        {
            // The sign of the residual does not matter, since it is only squared or taken
            // absolute.
            double residual = f(xs[i]) - ys[i];
            sse += residual * residual;
            // Points with y = 0 are left out of the relative deviation to avoid dividing by zero;
            // if every y is zero, the percentage is 0.
            if (ys[i] != 0)
            {
                relSum += Math.Abs(residual) / Math.Abs(ys[i]);
                nonZero++;
            }
        }
        // For n = 5, two coefficients and sse = 12: sqrt(12 / 3) = 2.
        double sy = n > coefficients ? Math.Sqrt(sse / (n - coefficients)) : 0d;
        double S = nonZero > 0 ? relSum / nonZero * 100d : 0d;
        // The local S holds the percentage; the tuple order is (standard error, percentage).
        return (sy, S);
    }

    /// Gaussian elimination with partial pivoting (in double space). A
    /// rank-deficient normal-equation matrix returns null == Degenerate.
    private static double[]? Solve(double[,] a, double[] b)
    {
        int n = b.Length;
        // Works on copies so the caller's matrix and vector stay unchanged.
        var m = (double[,])a.Clone();
        var v = (double[])b.Clone();
        double maxAbs = 0;
        for (int r = 0; r < n; r++)
            for (int c = 0; c < n; c++) maxAbs = Math.Max(maxAbs, Math.Abs(m[r, c]));
        // The tolerance scales with the largest entry, with a floor of 1, so large accumulated
        // sums are judged relatively.
        double tolerance = Math.Max(maxAbs, 1d) * 1e-12;
        for (int col = 0; col < n; col++)
        {
            // Picks the row with the largest magnitude in this column at or below the diagonal. If
            // even that falls below tolerance, there is no usable pivot and the system counts as
            // singular.
            int pivot = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
            if (Math.Abs(m[pivot, col]) < tolerance) return null;
            if (pivot != col)
            {
                for (int c = 0; c < n; c++) (m[col, c], m[pivot, c]) = (m[pivot, c], m[col, c]);
                (v[col], v[pivot]) = (v[pivot], v[col]);
            }
            for (int r = col + 1; r < n; r++)
            {
                double factor = m[r, col] / m[col, col];
                // Rows already zero in this column need no elimination.
                if (factor == 0) continue;
                // Starts at col because the earlier columns of this row are already zero.
                for (int c = col; c < n; c++) m[r, c] -= factor * m[col, c];
                v[r] -= factor * v[col];
            }
        }
        var sol = new double[n];
        // Back substitution on the upper-triangular matrix; each diagonal entry passed the
        // tolerance check, so the divisions are by nonzero values.
        for (int r = n - 1; r >= 0; r--)
        {
            double sum = v[r];
            for (int c = r + 1; c < n; c++) sum -= m[r, c] * sol[c];
            sol[r] = sum / m[r, r];
        }
        return sol;
    }
}
