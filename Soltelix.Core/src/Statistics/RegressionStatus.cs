namespace Soltelix.Core.Statistics;

/// <summary>Outcome of one fit. <see cref="RegressionFit.Ok"/> is the single gate; a fit
/// that is not Ok carries no usable coefficients.</summary>
public enum RegressionStatus
{
    Ok,
    /// <summary>
    /// Returned when there are not enough points to fit the chosen form
    /// (n: actual/needed in <see cref="RegressionFit.Reason"/>).
    /// </summary>
    TooFewPoints,
    /// <summary>Например степенная/логарифмическая при нулевой x: x or y outside the form's domain
    /// (x&lt;=0: count / y&lt;=0: count in the reason), or too few / inconsistent predictors for the
    /// multiple form.</summary>
    NotApplicable,
    /// <summary>Нулевой определитель в решении МНК — вырожденный набор точек: rank-deficient normal
    /// equations or constant x, so the model cannot be identified over the sample rows.</summary>
    Degenerate,
}
