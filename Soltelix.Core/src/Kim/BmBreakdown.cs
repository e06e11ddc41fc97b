namespace Soltelix.Core.Kim;

/// <summary>
/// Intermediate values of the BM calculation, exposed for the breakdown view. Pure.
/// </summary>
public sealed record BmBreakdown(double TimeFactor, double MovementA, double LoadCentre,
    double Trunk, double ConditionsA, double MovementB, double Driveway, double Organisation)
{
    /// <summary>
    /// Plain sum of the seven indicator parts; the time factor is applied only in Men, so Women
    /// carries it through Men.
    /// </summary>
    public double Indicators => MovementA + LoadCentre + Trunk + ConditionsA
        + MovementB + Driveway + Organisation;

    /// <summary>Men's points — the bam score.</summary>
    public double Men => Indicators * TimeFactor;

    /// <summary>Women's points.</summary>
    public double Women => Men * 1.3;
}
