using System;

namespace Soltelix.Core.Statistics;

/// <summary>One observation. <see cref="X"/> carries the independent variables
/// (one for the simple curves, k for the multiple form); <see cref="Y"/> is the
/// dependent value.</summary>
public sealed record RegressionPoint(double Y, double[] X);

/// <summary>A fit result: coefficients plus the published statistics.
/// Coefficient order: {a, b} or {a, b₁ …}. <c>R</c> is the correlation, R² its
/// square; S is the standard error of the estimate on the original values;
/// the mean relative deviation in percent is a separate output.</summary>
public sealed class RegressionFit
{
    private readonly Func<double[], double>? _predict;

    public required RegressionForm Form { get; init; }
    public required RegressionStatus Status { get; init; }
    public string? Reason { get; init; }
    public double[] Coefficients { get; init; } = Array.Empty<double>();
    /// <summary>
    /// The number of points that survived filtering, reported even when the fit fails.
    /// </summary>
    public int N { get; init; }
    /// <summary>
    /// Signed in transformed coordinates for the simple forms. For the multiple form it is the root
    /// of R2, so it is never negative.
    /// </summary>
    public double R { get; init; }
    public double R2 { get; init; }
    /// <summary>
    /// In the units of the original y.
    /// </summary>
    public double S { get; init; }
    /// <summary>
    /// 5 means 5 %.
    /// </summary>
    public double MeanRelativeDeviationPercent { get; init; }
    /// <summary>True only for <see cref="RegressionStatus.Ok"/>.</summary>
    public bool Ok => Status == RegressionStatus.Ok;
    /// <summary>Predicted dependent value at x; NaN when not Ok.</summary>
    public double Predict(double[] x) => Ok && _predict != null ? _predict(x) : double.NaN;

    /// <summary>Returns a copy whose predictions pass through <paramref name="map"/>;
    /// all statistics are kept. A fit that is not Ok is returned as is.</summary>
    public RegressionFit Scaled(Func<double, double> map)
        => Ok && _predict != null
            ? new RegressionFit(p => map(_predict(p))) { Form = Form, Status = Status,
                Reason = Reason, Coefficients = Coefficients, N = N, R = R, R2 = R2,
                S = S, MeanRelativeDeviationPercent = MeanRelativeDeviationPercent }
            : this;
    /// <summary>
    /// A fit built here has no predictor, so Predict returns NaN even if Status is set to Ok.
    /// </summary>
    public RegressionFit() { }
    /// <summary>
    /// This constructor is the only way to attach a predictor. Fit and Scaled use it.
    /// </summary>
    internal RegressionFit(Func<double[], double>? predict) { _predict = predict; }

    /// <summary>
    /// A failed fit keeps its Form, Status, Reason and N. Coefficients stay empty and every
    /// statistic stays 0.
    /// </summary>
    internal static RegressionFit Failed(RegressionForm form, RegressionStatus status, string reason, int n)
        => new() { Form = form, Status = status, Reason = reason, N = n };
}
