namespace Soltelix.Core.Statistics;

public enum RegressionStatus
{
    Ok,
    /// <summary>
    /// Returned when there are not enough points to fit the chosen form.
    /// </summary>
    TooFewPoints,
    /// <summary>Например степенная/логарифмическая при нулевой x.</summary>
    NotApplicable,
    /// <summary>Нулевой определитель в решении МНК — вырожденный набор точек.</summary>
    Degenerate,
}
