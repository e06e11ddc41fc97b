namespace Soltelix.Core.Kim;

/// <summary>Scoring of LHC work (Evaluation of physical carriage of loads).</summary>
public static class LhcScoring
{
    /// <summary>Points of the trunk twist category: 1 → 0, 2 → 1, 3 → 3.</summary>
    public static double TrunkTwistPoints(int i) => KimScoring.Pick(i, [0, 1, 3]);

    /// <summary>Points of the load distance category: 1 → 0, 2 → 1, 3 → 3.</summary>
    public static double LoadDistancePoints(int i) => KimScoring.Pick(i, [0, 1, 3]);

    /// <summary>Points of the raised arms category: 1 → 0, 2 → 0.5, 3 → 1.</summary>
    public static double ArmsRaisedPoints(int i) => KimScoring.Pick(i, [0, 0.5, 1]);

    /// <summary>Points of the hands above shoulders category: 1 → 0, 2 → 1, 3 → 2.</summary>
    public static double HandsAboveShouldersPoints(int i) => KimScoring.Pick(i, [0, 1, 2]);

    /// <summary>Points of the joint limit posture category: 1 → 0, 2 → 1, 3 → 2.</summary>
    public static double JointLimitPosturePoints(int i) => KimScoring.Pick(i, [0, 1, 2]);

    /// <summary>Points of the poor grip conditions category: 1 → 0, 2 → 1, 3 → 2.</summary>
    public static double GripConditionsPoints(int i) => KimScoring.Pick(i, [0, 1, 2]);

    /// <summary>Points of the adverse climate category: 1 → 0, 2 → 1.</summary>
    public static double AdverseClimatePoints(int i) => KimScoring.Pick(i, [0, 1]);

    /// <summary>Points of the restrictive spatial conditions category: 1 → 0, 2 → 1, 3 → 2.</summary>
    public static double SpatialConditionsPoints(int i) => KimScoring.Pick(i, [0, 1, 2]);

    /// <summary>Points of the inadequate clothing category: 1 → 0, 2 → 1.</summary>
    public static double ClothingPoints(int i) => KimScoring.Pick(i, [0, 1]);

    /// <summary>Points of the difficulty to hold and carry the load category: 1 → 0, 2 → 2, 3 → 5.</summary>
    public static double HoldCarryDifficultyPoints(int i) => KimScoring.Pick(i, [0, 2, 5]);

    /// <summary>The final score — the time factor times the summed indicators.</summary>
    public static KimMethodResult Score(KimLhc x)
    {
        // Men and women share the same time factor and every indicator except mass, so the two
        // scores differ only through the mass indicator.
        var b = Breakdown(x);
        return new KimMethodResult(b.TimeFactor * b.IndicatorsMen, b.TimeFactor * b.IndicatorsWomen, null, b.TimeFactor);
    }

    /// <summary>The indicators of the formula groups;
    /// the additional posture points are limited to a maximum of 6 points.</summary>
    public static LhcBreakdown Breakdown(KimLhc x)
    {
        if (x.FrequencyPerDay < 0)
            throw new ArgumentOutOfRangeException(nameof(x.FrequencyPerDay));
        // NaN and infinities are rejected here because the comparisons below would otherwise fall
        // through to the top band or yield NaN.
        if (x.LoadMassKg is < 0 or double.NaN or double.PositiveInfinity or double.NegativeInfinity)
            throw new ArgumentOutOfRangeException(nameof(x.LoadMassKg));

        KimScoring.Range(x.LoadHandlingConditions, 2, nameof(x.LoadHandlingConditions));
        KimScoring.Range(x.TrunkTwist, 2, nameof(x.TrunkTwist));
        KimScoring.Range(x.LoadDistance, 2, nameof(x.LoadDistance));
        KimScoring.Range(x.ArmsRaised, 2, nameof(x.ArmsRaised));
        KimScoring.Range(x.HandsAboveShoulders, 2, nameof(x.HandsAboveShoulders));
        KimScoring.Range(x.JointLimitPosture, 2, nameof(x.JointLimitPosture));
        KimScoring.Range(x.GripConditions, 2, nameof(x.GripConditions));
        KimScoring.Range(x.AdverseClimate, 1, nameof(x.AdverseClimate));
        KimScoring.Range(x.SpatialConditions, 2, nameof(x.SpatialConditions));
        KimScoring.Range(x.Clothing, 1, nameof(x.Clothing));
        KimScoring.Range(x.HoldCarryDifficulty, 2, nameof(x.HoldCarryDifficulty));
        KimScoring.Range(x.WorkOrganisation, 2, nameof(x.WorkOrganisation));
        KimScoring.Range(x.PosturePictogram, 9, nameof(x.PosturePictogram));

        // The factor grows with the square root of daily frequency; at 5 per day it is exactly 1,
        // at 20 per day 0.56 + 0.44 × 2 = 1.44.
        var timeFactor = 0.56 + 0.44 * Math.Pow(x.FrequencyPerDay / 5.0, 0.5);
        // Below 5 per day the formula would drop under 1 (0 per day gives 0.56), so the factor is
        // held at a minimum of 1 and rare carrying is never scored lighter than 5 carries a day.
        if (timeFactor < 1) timeFactor = 1;

        double men, women;
        // A zero mass gives no mass points at all, while any positive mass below 3 kg still scores
        // the floor of 3 (men) or 4.5 (women).
        if (x.LoadMassKg <= 0)
        {
            men = 0;
            women = 0;
        }
        else
        {
            // Piecewise mass curve for men; at each band edge the pieces roughly meet, e.g. 15 kg
            // → 0.4 × 15 + 2 = 8 and the next piece gives 0.02 × 225 − 1.5 + 5 = 8.
            men = x.LoadMassKg < 3 ? 3
                : x.LoadMassKg <= 15 ? 0.4 * x.LoadMassKg + 2
                : x.LoadMassKg <= 25 ? 0.02 * x.LoadMassKg * x.LoadMassKg - 0.1 * x.LoadMassKg + 5
                : x.LoadMassKg <= 35 ? 2 * x.LoadMassKg - 35
                : x.LoadMassKg <= 40 ? 75 : 100;

            // The women's curve rises faster and saturates earlier: 15 kg → 12, 20 kg → 2.6 × 20 −
            // 27 = 25, then flat steps of 75, 85 and 100 above 20, 25 and 30 kg.
            women = x.LoadMassKg < 3 ? 4.5
                : x.LoadMassKg <= 15 ? 0.6 * x.LoadMassKg + 3
                : x.LoadMassKg <= 20 ? 2.6 * x.LoadMassKg - 27
                : x.LoadMassKg <= 25 ? 75
                : x.LoadMassKg <= 30 ? 85 : 100;
        }

        var handling = KimScoring.Pick(x.LoadHandlingConditions, [0, 2, 4]);

        var posture = TrunkTwistPoints(x.TrunkTwist) + LoadDistancePoints(x.LoadDistance)
            + ArmsRaisedPoints(x.ArmsRaised) + HandsAboveShouldersPoints(x.HandsAboveShoulders);
        // Only the four additional posture categories are capped at 6; the pictogram points are
        // added on top, so the posture total can reach 26.
        if (posture > 6) posture = 6;

        // Ten pictogram categories, hence the range check against 9 above.
        var pictogram = KimScoring.Pick(x.PosturePictogram,
            [0, 3, 5, 7, 9, 10, 13, 15, 18, 20]);

        var conditions = JointLimitPosturePoints(x.JointLimitPosture) + GripConditionsPoints(x.GripConditions)
            + AdverseClimatePoints(x.AdverseClimate) + SpatialConditionsPoints(x.SpatialConditions)
            + ClothingPoints(x.Clothing) + HoldCarryDifficultyPoints(x.HoldCarryDifficulty);

        var organisation = KimScoring.Pick(x.WorkOrganisation, [0, 2, 4]);

        return new LhcBreakdown(timeFactor, men, women, handling, pictogram, posture, conditions, organisation);
    }
}

/// <summary>Breakdown of the points by indicator for a LHC work.</summary>
/// <param name="TimeFactor">The time factor.</param>
/// <param name="MassMen">MASS indicator for men.</param>
/// <param name="MassWomen">MASS indicator for women.</param>
/// <param name="Handling">Load handling resulting indicator.</param>
/// <param name="PosturePictogram">The pictogram part of the posture indicator.</param>
/// <param name="PostureAdditional">The additional part of the posture indicator (maximum 6 points).</param>
/// <param name="Conditions">The work-specific conditions indicator.</param>
/// <param name="Organisation">The work organisation indicator.</param>
public sealed record LhcBreakdown(
    double TimeFactor,
    double MassMen,
    double MassWomen,
    double Handling,
    double PosturePictogram,
    double PostureAdditional,
    double Conditions,
    double Organisation)
{
    /// <summary>The posture total.</summary>
    public double Posture => PosturePictogram + PostureAdditional;

    /// <summary>The total indicators for men.</summary>
    public double IndicatorsMen => MassMen + Handling + Posture + Conditions + Organisation;

    /// <summary>The total indicators for women.</summary>
    public double IndicatorsWomen => MassWomen + Handling + Posture + Conditions + Organisation;
}
