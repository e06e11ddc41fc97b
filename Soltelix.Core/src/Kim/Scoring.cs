using System.Text.Json.Serialization;

namespace Soltelix.Core.Kim;

/// <summary>The PP lookup tables.</summary>
internal static class PpTables
{
    /// <summary>The mass rating matrix.</summary>
    internal static readonly double[,] Mass =
    {
        { 3, 2, 2.5, 2.5, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2 },
        { 5, 3, 4, 3, 4, 1, 1, 1, 1, 1, 1, 1, 1, 1, 2.5 },
        { 10, 6, 7, 4, 6, 2, 1.5, 2, 1.5, 2, 1.5, 1.5, 1.5, 1, 2.5 },
        { 50, 12, 50, 5, 8, 3, 2, 3, 2, 3, 2, 2, 2, 2, 4.5 },
        { 100, 50, 100, 7, 12, 4, 3, 4, 3, 4, 3, 2.5, 2.5, 2.5, 6 },
        { 100, 100, 100, 12, 50, 6, 5, 6, 5, 6, 5, 4, 4, 4, 10 },
        { 100, 100, 100, 50, 100, 10, 8, 10, 8, 10, 8, 7, 7, 7, 15 },
        { 100, 100, 100, 100, 100, 15, 12, 15, 12, 15, 12, 10, 10, 10, 50 },
        { 100, 100, 100, 100, 100, 50, 50, 50, 50, 50, 50, 50, 50, 20, 100 },
        { 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 100, 50, 100 },
    };

    internal static readonly double[] TableTime =
        [1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 5.0, 6.0, 7.0, 8.0, 9.0, 10.0];

    /// <summary>
    /// Each road table holds five ratings, so a road index runs from 0 to 4. Incline takes 0 to 3,
    /// and Posture and Org take 0 to 2.
    /// </summary>
    internal static readonly double[] RoadDevice0 = [0, 0, 0, 1, 3];
    internal static readonly double[] RoadDevice1to2 = [0, 0, 1, 2, 5];
    internal static readonly double[] RoadOther = [0, 1, 2, 3, 6];
    internal static readonly double[] Incline = [0, 5, 10, 25];
    internal static readonly double[] Posture = [3, 5, 8];
    internal static readonly double[] Org = [0, 2, 4];
}

/// <summary>Screening result - which methods a KIM measurement needs given the task data.</summary>
public sealed record KimScreeningVerdict(
    bool Lhc,
    bool Pp,
    bool Mho,
    bool Abp,
    bool Bp,
    bool Bm,
    bool AbpTwoOrMore)
{
    public bool Needs(KimMethod method) => method switch
    {
        KimMethod.Lhc => Lhc,
        KimMethod.Pp => Pp,
        KimMethod.Mho => Mho,
        KimMethod.Abp => Abp,
        KimMethod.Bp => Bp,
        KimMethod.Bm => Bm,
        _ => false,
    };
}

public static class ScreeningScoring
{
    /// <summary>The methods a screening needs, in the order of the method enumeration.</summary>
    public static IReadOnlyList<KimMethod> NeededMethods(KimScreening s)
    {
        KimScreeningVerdict v = Verdict(s);
        // Needs returns false for any value outside the six known methods, so such values are
        // never listed. The result is in ascending order of the enum values.
        return Enum.GetValues<KimMethod>().Where(v.Needs).ToList();
    }

    /// <summary>Evaluates a screening after checking the size of each criterion grid. Use
    /// <see cref="HasEntries"/> to tell an unentered screening apart from one where every
    /// criterion is "No".</summary>
    public static KimScreeningVerdict Verdict(KimScreening s)
    {
        // All grid sizes are checked before any criterion is read, so the Any and Count calls
        // below always run over grids of the sizes given here.
        KimScoring.Grid(s.LhcLifting, 8, nameof(s.LhcLifting));
        KimScoring.Grid(s.LhcLiftingFrequency, 8, nameof(s.LhcLiftingFrequency));
        KimScoring.Grid(s.LhcCarrying, 8, nameof(s.LhcCarrying));
        KimScoring.Grid(s.LhcCarryingFrequency, 8, nameof(s.LhcCarryingFrequency));
        KimScoring.Grid(s.LhcAggravating, 4, nameof(s.LhcAggravating));
        KimScoring.Grid(s.PpCriteria, 12, nameof(s.PpCriteria));
        KimScoring.Grid(s.MhoCriteria, 4, nameof(s.MhoCriteria));
        KimScoring.Grid(s.AbpCriteria, 4, nameof(s.AbpCriteria));
        KimScoring.Grid(s.AbpSubCriteria, 5, nameof(s.AbpSubCriteria));
        KimScoring.Grid(s.BmCriteria, 26, nameof(s.BmCriteria));
        KimScoring.Grid(s.BpCriteria, 11, nameof(s.BpCriteria));

        // LHC is an OR: a lifting-frequency hit, a carrying-frequency hit or an aggravating condition is enough on its own.
        bool lhc = s.LhcLiftingFrequency.Any(b => b) || s.LhcCarryingFrequency.Any(b => b) || s.LhcAggravating.Any(b => b);
        bool pp = s.PpCriteria.Any(b => b);
        bool mho = s.MhoCriteria.Any(b => b);

        // ABP is needed when any main criterion is ticked, or when two or more subcriteria are.
        bool abpTwoOrMore = s.AbpSubCriteria.Count(b => b) >= 2;
        // Both sides are already plain bools, so the non-short-circuit | only combines them. ABP
        // is needed whenever abpTwoOrMore is true, and that flag is also returned on its own.
        bool abp = s.AbpCriteria.Any(b => b) | abpTwoOrMore;

        bool bm = s.BmCriteria.Any(b => b);
        bool bp = s.BpCriteria.Any(b => b);

        // The record takes Bp before Bm. Every argument is a bool, so swapping the two would still
        // compile and quietly report each method's result under the other.
        return new KimScreeningVerdict(lhc, pp, mho, abp, bp, bm, abpTwoOrMore);
    }

    /// <summary>Whether anything has been entered for a method yet: the applicable flag, the
    /// applies answer, the task text, or any ticked criterion.</summary>
    public static bool HasEntries(KimScreening s, KimMethod method)
    {
        // A null screening counts as having no entries rather than failing.
        if (s is null)
            return false;
        return method switch
        {
            KimMethod.Lhc => s.LhcApplicable || s.LhcLoadsHandled is not null || Text(s.LhcTasks)
                || Any(s.LhcLifting) || Any(s.LhcLiftingFrequency) || Any(s.LhcCarrying)
                || Any(s.LhcCarryingFrequency) || Any(s.LhcAggravating),
            KimMethod.Pp => s.PpApplicable || s.PpApplies is not null || Text(s.PpTasks) || Any(s.PpCriteria),
            KimMethod.Mho => s.MhoApplicable || s.MhoApplies is not null || Text(s.MhoTasks) || Any(s.MhoCriteria),
            KimMethod.Abp => s.AbpApplicable || s.AbpApplies is not null || Text(s.AbpTasks)
                || Any(s.AbpCriteria) || Any(s.AbpSubCriteria),
            KimMethod.Bp => s.BpApplicable || s.BpApplies is not null || Text(s.BpTasks) || Any(s.BpCriteria),
            KimMethod.Bm => s.BmApplicable || s.BmApplies is not null || Text(s.BmTasks) || Any(s.BmCriteria),
            _ => false,
        };
    }

    /// <summary>
    /// A missing grid counts as having nothing ticked.
    /// </summary>
    private static bool Any(bool[]? values) => values is not null && values.Any(b => b);
    /// <summary>
    /// Task text made only of whitespace does not count as entered.
    /// </summary>
    private static bool Text(string? value) => !string.IsNullOrWhiteSpace(value);
}
