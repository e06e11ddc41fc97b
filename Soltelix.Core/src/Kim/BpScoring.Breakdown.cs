namespace Soltelix.Core.Kim;

/// <summary>
/// Intermediate values of the KIM-BP calculation, exposed for the breakdown view.
/// Pure: no UI dependency. Produces the same totals as <see cref="BpScoring.Score"/>.
/// </summary>
public sealed record BpBreakdown(double TimeFactor,
    // Indicator 1, body posture: back, shoulders, legs.
    double PostureA, double PostureB, double PostureC,
    // Indicator 2, extra demands.
    double ExtraA, double ExtraB, double ExtraC,
    // Indicator 3, the environment.
    double EnvironmentA, double EnvironmentB, double EnvironmentC)
{
    /// <summary>Indicator A: body posture + extra demands + environment.</summary>
    public double IndicatorsA => PostureA + ExtraA + EnvironmentA;

    /// <summary>
    /// Same sum as IndicatorsA for column B.
    /// </summary>
    public double IndicatorsB => PostureB + ExtraB + EnvironmentB;

    /// <summary>
    /// Same sum as IndicatorsA for column C.
    /// </summary>
    public double IndicatorsC => PostureC + ExtraC + EnvironmentC;

    /// <summary>Indicator points, weighted by time.</summary>
    public double ScoreA => TimeFactor * IndicatorsA;
    /// <summary>
    /// When TimeFactor is 0 all three scores are 0.
    /// </summary>
    public double ScoreB => TimeFactor * IndicatorsB;
    /// <summary>
    /// Each score scales with duration: 5 points at 120 minutes gives 10.
    /// </summary>
    public double ScoreC => TimeFactor * IndicatorsC;

    /// <summary>Body-posture score — the largest of the three weighted indicators, per RULES.md.</summary>
    public double Score => Math.Max(ScoreA, Math.Max(ScoreB, ScoreC));
}
