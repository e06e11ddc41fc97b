namespace Soltelix.Core.Kim;

/// <summary>
/// Whether nothing has been entered yet: every choice unanswered (-1), every number 0, no cell
/// ticked. A blank method is removed without asking and gets no result.
/// </summary>
public static class KimBlank
{
    public static bool IsBlank(KimLhc x) => x.FrequencyPerDay == 0 && x.LoadMassKg == 0 && None(
        x.LoadHandlingConditions, x.PosturePictogram, x.TrunkTwist, x.LoadDistance, x.ArmsRaised,
        x.HandsAboveShoulders, x.JointLimitPosture, x.GripConditions, x.AdverseClimate,
        x.SpatialConditions, x.Clothing, x.HoldCarryDifficulty, x.WorkOrganisation);

    public static bool IsBlank(KimPp x) => x.DistanceM == 0 && x.DurationMin == 0
        && x.Conditions == PpConditions.None && x.Flaws == PpDeviceFlaws.None
        && None(x.TableClass, x.Device, x.MassClass, x.RoadCondition, x.Incline, x.Posture, x.WorkOrganisation);

    public static bool IsBlank(KimMho x) => x.DurationMin == 0 && !Any(x.Left) && !Any(x.Right)
        && None(x.Grip, x.HandArmPosition, x.AdverseConditions, x.Posture, x.WorkOrganisation);

    public static bool IsBlank(KimAbp x) => x.DurationMin == 0 && !Any(x.Force) && None(
        x.Symmetry, x.Posture, x.ArmPosition, x.Grip, x.Environment, x.Spatial, x.Clothing, x.WorkOrganisation);

    public static bool IsBlank(KimBp x) => x.DurationMin == 0
        && !Any(x.Back) && !Any(x.Shoulders) && !Any(x.Legs) && !Any(x.Extra) && !Any(x.Environment);

    public static bool IsBlank(KimBm x) => x.DurationMin == 0 && !x.NoLoad
        && !Any(x.MovementA) && !Any(x.LoadNearBody) && !Any(x.LoadAwayFromBody)
        && !Any(x.TrunkBentOccasional) && !Any(x.TrunkBentFrequent) && !Any(x.MovementB)
        && None(x.Spatial, x.WeatherA, x.WeatherB, x.WorkOrganisation);

    public static bool IsBlank(KimMeasure m) =>
        string.IsNullOrWhiteSpace(m.Text) && m.Date is null && string.IsNullOrWhiteSpace(m.ResponsiblePerson);

    /// <summary>A screening is blank when no method has any entry (<see cref="ScreeningScoring.HasEntries"/>).</summary>
    public static bool IsBlank(KimScreening s) =>
        !Enum.GetValues<KimMethod>().Any(m => ScreeningScoring.HasEntries(s, m));

    /// <summary>A method the assessment does not have counts as blank.</summary>
    public static bool IsBlank(KimAssessment a, KimMethod m) => m switch
    {
        KimMethod.Lhc => a.Lhc is null || IsBlank(a.Lhc),
        KimMethod.Pp => a.Pp is null || IsBlank(a.Pp),
        KimMethod.Mho => a.Mho is null || IsBlank(a.Mho),
        KimMethod.Abp => a.Abp is null || IsBlank(a.Abp),
        KimMethod.Bp => a.Bp is null || IsBlank(a.Bp),
        KimMethod.Bm => a.Bm is null || IsBlank(a.Bm),
        _ => true,
    };

    /// <summary>How many measures have anything entered.</summary>
    public static int FilledMeasures(KimAssessment a) => a.Measures.Count(m => !IsBlank(m));

    static bool None(params int[] choices) => choices.All(c => c == -1);

    internal static bool Any(bool[]? cells) => cells is not null && cells.Any(c => c);
}

/// <summary>
/// The fields a method cannot be scored without, by their property names; an empty list means the
/// method is complete. The other choices count 0 points when unanswered.
/// </summary>
public static class KimCompleteness
{
    public static IReadOnlyList<string> Missing(KimLhc x) => Names(
        (x.FrequencyPerDay <= 0, nameof(x.FrequencyPerDay)),
        (x.LoadMassKg <= 0, nameof(x.LoadMassKg)),
        (x.PosturePictogram < 0, nameof(x.PosturePictogram)));

    /// <summary>The time input asked for depends on the time mode.</summary>
    public static IReadOnlyList<string> Missing(KimPp x) => Names(
        (x.TimeMode == PpTimeMode.Distance && x.DistanceM <= 0, nameof(x.DistanceM)),
        (x.TimeMode == PpTimeMode.Duration && x.DurationMin <= 0, nameof(x.DurationMin)),
        (x.TimeMode == PpTimeMode.Table && x.TableClass < 0, nameof(x.TableClass)),
        (x.Device < 0, nameof(x.Device)),
        (x.MassClass < 0, nameof(x.MassClass)),
        (x.Posture < 0, nameof(x.Posture)));

    /// <summary>Both hands share the one grid entry, named after the left hand.</summary>
    public static IReadOnlyList<string> Missing(KimMho x) => Names(
        (x.DurationMin <= 0, nameof(x.DurationMin)),
        (!KimBlank.Any(x.Left) && !KimBlank.Any(x.Right), nameof(x.Left)));

    public static IReadOnlyList<string> Missing(KimAbp x) => Names(
        (x.DurationMin <= 0, nameof(x.DurationMin)),
        (!KimBlank.Any(x.Force), nameof(x.Force)));

    /// <summary>The three posture grids (back, shoulders, legs) share the one entry named after the back.</summary>
    public static IReadOnlyList<string> Missing(KimBp x) => Names(
        (x.DurationMin <= 0, nameof(x.DurationMin)),
        (!KimBlank.Any(x.Back) && !KimBlank.Any(x.Shoulders) && !KimBlank.Any(x.Legs), nameof(x.Back)));

    /// <summary>Movement A and movement B share the one entry named after movement A.</summary>
    public static IReadOnlyList<string> Missing(KimBm x) => Names(
        (x.DurationMin <= 0, nameof(x.DurationMin)),
        (!KimBlank.Any(x.MovementA) && !KimBlank.Any(x.MovementB), nameof(x.MovementA)));

    static IReadOnlyList<string> Names(params (bool Missing, string Name)[] fields) =>
        fields.Where(f => f.Missing).Select(f => f.Name).ToList();
}
