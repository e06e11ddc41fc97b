namespace Soltelix.Core.Kim;

/// <summary>
/// The score of one method: points for men and women, the pair value where the method has one,
/// and the time factor the indicator sum was multiplied by.
/// </summary>
public sealed record KimMethodResult(double Men, double Women, double? Pair, double TimeFactor)
{
    public KimRiskBand BandMen => KimRiskBands.Of(Men);
    public KimRiskBand BandWomen => KimRiskBands.Of(Women);
}

/// <summary>
/// One method's outcome: a result, the names of the missing fields, or the error message of an
/// out-of-range input; none of them for a blank method.
/// </summary>
public sealed record KimMethodOutcome(KimMethod Method, KimMethodResult? Result, string? Error = null)
{
    public IReadOnlyList<string> Missing { get; init; } = [];

    public KimOutcomeState State =>
        Error is not null ? KimOutcomeState.Invalid
        : Missing.Count > 0 ? KimOutcomeState.Incomplete
        : Result is not null ? KimOutcomeState.Scored
        : KimOutcomeState.Blank;
}

/// <summary>The outcomes of every method an assessment has, in method order.</summary>
public sealed record KimResults(IReadOnlyList<KimMethodOutcome> Methods);

/// <summary>The KIM risk bands by points: below 20, 20 to 50, 50 to 100, and 100 or more.</summary>
public static class KimRiskBands
{
    public static KimRiskBand Of(double points) =>
        points < 20 ? KimRiskBand.Low
        : points < 50 ? KimRiskBand.SlightlyElevated
        : points < 100 ? KimRiskBand.SubstantiallyElevated
        : KimRiskBand.High;
}
