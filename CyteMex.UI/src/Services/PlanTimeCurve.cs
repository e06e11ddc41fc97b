using Soltelix.Core.Statistics;

namespace CyteMex.UI.Services;

// Plan time curve: the records the in-app edit draws from - the design points with
// the operator's exclusion marks, the fitted curves, and predicted against measured.

/// <summary>One scatter point: the design point (x), its measured log-time (y),
/// and whether it counts (false = excluded from the fit).</summary>
public sealed record PlanTimeScatterPoint(double X, double Y, bool Included);

/// <summary>One curve: the regression form, its fit, whether it is the chosen one,
/// and the label shown for it.</summary>
public sealed record PlanTimeCurve(RegressionForm Form, RegressionFit Fit, bool Chosen, string Label);

/// <summary>A predicted-vs-measured point, and whether it counts (false = excluded).</summary>
public sealed record PlanTimePredictedPoint(double Predicted, double Measured, bool Included);

/// <summary>A point of the two-factor surface: both factor values (x1, x2), the measured
/// time (y), and whether it counts (false = excluded).</summary>
public sealed record PlanTimeSurfacePoint(double X1, double X2, double Y, bool Included);
