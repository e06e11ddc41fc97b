using Soltelix.Core.Categories;

namespace Soltelix.Core.Mma;

/// <summary>
/// Work-sampling statistics: the share p = n / N of each activity or category among the
/// observations, its confidence half-width z·√(p(1−p)/N), the relative accuracy half-width / p,
/// and the number of observations a target half-width needs.
/// </summary>
public static class MmaStatistics
{
    /// <summary>Every activity of the study, in study order, over all observations.</summary>
    public static IReadOnlyList<MmaActivityResult> ComputeGlobal(MmaStudy study) =>
        ByActivity(study, study.Observations);

    /// <summary>Every activity of the study, over the observations made at one point.</summary>
    public static IReadOnlyList<MmaActivityResult> ComputeForPoint(MmaStudy study, Guid pointId) =>
        ByActivity(study, study.Observations.Where(o => o.ObservationPointId == pointId).ToList());

    static List<MmaActivityResult> ByActivity(MmaStudy study, IReadOnlyList<MmaObservation> observations)
    {
        var z = study.Confidence.Z;
        var n = observations.Count;
        return study.Activities.Select(a =>
        {
            var count = observations.Count(o => o.ActivityId == a.Id);
            var (p, half, rel) = Share(count, n, z);
            return new MmaActivityResult
            {
                ActivityId = a.Id, Name = a.Name, Count = count,
                Proportion = p, AbsoluteHalfWidth = half, RelativeAccuracy = rel,
            };
        }).ToList();
    }

    /// <summary>
    /// Shares per category of one dimension, by the category tag of each observation's activity.
    /// Categories without observations get no row; observations without a known category form
    /// the last row and count in the total.
    /// </summary>
    public static IReadOnlyList<MmaCategoryResult> ComputeByCategory(MmaStudy study, CategoryCatalog catalog, CategoryDimension dim)
    {
        var z = study.Confidence.Z;
        var categories = catalog.Values(dim);
        var known = categories.Select(c => c.Id).ToHashSet();
        var activities = study.Activities.ToDictionary(a => a.Id);
        var counts = new Dictionary<Guid, int>();
        var unset = 0;
        foreach (var o in study.Observations)
        {
            if (activities.TryGetValue(o.ActivityId, out var a) && a.CategoryTags.TryGetValue(dim, out var tag)
                && tag is { } id && known.Contains(id))
                counts[id] = counts.GetValueOrDefault(id) + 1;
            else
                unset++;
        }

        var n = study.Observations.Count;
        var result = new List<MmaCategoryResult>();
        foreach (var c in categories.OrderBy(c => c.Code, StringComparer.Ordinal))
        {
            var count = counts.GetValueOrDefault(c.Id);
            if (count == 0) continue;
            var (p, half, rel) = Share(count, n, z);
            result.Add(new MmaCategoryResult(c.Code, c.Name, count, p, half, rel));
        }
        if (unset > 0)
        {
            var (p, half, rel) = Share(unset, n, z);
            result.Add(new MmaCategoryResult("<nedefinirano>", "<nedefinirano>", unset, p, half, rel));
        }
        return result;
    }

    /// <summary>
    /// Observations needed so that a share p is known to ± target (a fraction, 0.02 = 2 %):
    /// N = z²·p(1−p) / target², rounded up. Example: p 0.5 at 95 % and ± 0.05 gives 385.
    /// </summary>
    public static int RequiredObservationsForAbsoluteTarget(double p, MmaConfidenceLevel level, double target) =>
        (int)Math.Ceiling(level.Z * level.Z * p * (1 - p) / (target * target));

    static (double P, double HalfWidth, double? Relative) Share(int count, int n, double z)
    {
        if (n == 0) return (0, 0, null);
        var p = (double)count / n;
        var half = z * Math.Sqrt(p * (1 - p) / n);
        return (p, half, p > 0 ? half / p : null);
    }
}
