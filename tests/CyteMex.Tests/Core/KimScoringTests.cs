/*
 * Checks the KIM scoring on an assessment built by Lhc: the worked time factor, men's and women's
 * scores and bands, and an unanswered posture. It also checks which methods a screening asks for,
 * ABP force points, and how the legacy text reader treats empty and malformed input.
 */
using Soltelix.Core.Kim;
using Soltelix.Core.Kim.Legacy;

namespace CyteMex.Tests.Core;

public class KimScoringTests
{
    // 20 lifts a day of 10 kg, pictogram 1, trunk twist 1, grip 1, organisation 1, the rest 0.
    static KimAssessment Lhc(int pictogram) => new()
    {
        Lhc = new KimLhc
        {
            FrequencyPerDay = 20, LoadMassKg = 10, LoadHandlingConditions = 0, PosturePictogram = pictogram,
            TrunkTwist = 1, LoadDistance = 0, ArmsRaised = 0, HandsAboveShoulders = 0, JointLimitPosture = 0,
            GripConditions = 1, AdverseClimate = 0, SpatialConditions = 0, Clothing = 0, HoldCarryDifficulty = 0,
            WorkOrganisation = 1,
        },
    };

    [Fact]
    public void Lhc_scores_time_factor_times_indicators()
    {
        // Only Lhc is set on the assessment, so Score yields a single method outcome.
        var outcome = Assert.Single(KimScoring.Score(Lhc(1)).Methods);

        // Time factor 0.56 + 0.44·√(20/5) = 1.44. Men: mass 0.4·10+2 = 6, posture 3+1, grip 1,
        // organisation 2 → 13 · 1.44. Women: mass 0.6·10+3 = 9 → 16 · 1.44.
        Assert.Equal(KimOutcomeState.Scored, outcome.State);
        // The 6 compares to six decimal places, so floating error in 13 · 1.44 does not fail the
        // test.
        Assert.Equal(18.72, outcome.Result!.Men, 6);
        Assert.Equal(23.04, outcome.Result.Women, 6);
        Assert.Equal(1.44, outcome.Result.TimeFactor, 6);
        // The same inputs land in different bands for men (18.72) and women (23.04).
        Assert.Equal(KimRiskBand.Low, outcome.Result.BandMen);
        Assert.Equal(KimRiskBand.SlightlyElevated, outcome.Result.BandWomen);
    }

    [Fact]
    public void Unanswered_posture_gives_incomplete_without_result()
    {
        // -1 stands for an unanswered pictogram.
        var outcome = Assert.Single(KimScoring.Score(Lhc(-1)).Methods);

        Assert.Equal(KimOutcomeState.Incomplete, outcome.State);
        Assert.Null(outcome.Result);
        // Missing names the unanswered property as it is named in KimLhc.
        Assert.Equal(["PosturePictogram"], outcome.Missing);
    }

    [Fact]
    public void Screening_needs_lhc_for_a_carrying_frequency_alone_and_abp_force_scores_the_held_cell()
    {
        var screening = new KimScreening();
        // Only one carrying-frequency box is ticked, the one at index 3.
        screening.LhcCarryingFrequency[3] = true;
        var force = new bool[28];
        force[3 * 7 + 1] = true; // very high force, held 20–40 s per minute

        // That box alone is enough for NeededMethods to ask for Lhc and nothing else.
        Assert.Equal([KimMethod.Lhc], ScreeningScoring.NeededMethods(screening));
        // The 28 flags form rows of 7; index 3 · 7 + 1 = 22 is the one ticked cell, worth 50
        // points.
        Assert.Equal(50, AbpScoring.ForcePoints(force));
    }

    [Fact]
    public void Legacy_reader_reports_empty_as_absent_and_wrong_token_count_as_unreadable()
    {
        var empty = KimLegacyParser.ReadLhc("");
        // Three tokens where the reader expects 16.
        var malformed = KimLegacyParser.ReadLhc("1|2|3");

        Assert.Equal(KimLegacyStatus.Absent, empty.Status);
        Assert.Null(empty.Value);
        Assert.Equal(KimLegacyStatus.Unreadable, malformed.Status);
        Assert.Null(malformed.Value);
        // The note gives the count found over the count expected.
        Assert.Equal(["tokens: 3/16"], malformed.Notes);
        // ParseLhc gives null for the same malformed text.
        Assert.Null(KimLegacyParser.ParseLhc("1|2|3"));
    }
}
