/*
 * Turns a Z2 analysis's ordered measurements into timing statistics: per-section normal times,
 * cycle and basic time, standard time with allowances, a spread figure, and time split by
 * category. Each method walks Measurements in list order and gets each reading's duration from
 * WorkingSeconds, which measures from the previous measurement in that list, whatever its section.
 * A reading counts as in band when it is valid and its section is unknown or its time lies within
 * the section's graph limits. No state is kept between calls, so each aggregate recomputes
 * everything from the analysis.
 */
using Soltelix.Core.Categories;

namespace Soltelix.Core.Z2;

public static class Z2Statistics
{
    /// <summary>
    /// A null bound leaves that side open, and both bounds are inclusive.
    /// </summary>
    public static bool InBand(Z2Section section, double ti)
    {
        return (section.GraphMin is null || ti >= section.GraphMin.Value) &&
               (section.GraphMax is null || ti <= section.GraphMax.Value);
    }

    /// <summary>
    /// Gives the time since the previous measurement's frame, or since 0 for the first, minus
    /// counted interruptions that start in that span. With previous at 10, current at 25 and a
    /// counted 4-second pause starting at 12, the result is 11.
    /// </summary>
    public static double WorkingSeconds(Z2Measurement current, Z2Measurement? previous, IEnumerable<Z2Interruption> interruptions)
    {
        var start = previous?.FrameSeconds ?? 0;
        var value = current.FrameSeconds - start;
        foreach (var interruption in interruptions)
        {
            if (interruption.Counted && interruption.StartSeconds >= start && interruption.StartSeconds < current.FrameSeconds)
                value -= interruption.DurationSeconds;
        }
        // Clamps to zero when interruptions exceed the elapsed span.
        return Math.Max(0, value);
    }

    public static IReadOnlyList<Z2SectionResult> ComputeSections(Z2Analysis analysis)
    {
        // ToDictionary throws on duplicate section ids.
        var sections = analysis.Sections.ToDictionary(static s => s.Id);
        var measurements = analysis.Measurements;
        var working = new Dictionary<Guid, List<(double ti, double tin, int performance, bool used, bool epsilon)>>();
        for (var index = 0; index < measurements.Count; index++)
        {
            var current = measurements[index];
            var previous = index > 0 ? measurements[index - 1] : null;
            var normalSeconds = WorkingSeconds(current, previous, analysis.Interruptions);
            // A quantity of zero or less is treated as 1, so tin is time per unit.
            var quantity = current.Quantity > 0 ? current.Quantity : 1;
            if (!working.TryGetValue(current.SectionId, out var list))
            {
                list = [];
                working[current.SectionId] = list;
            }
            // Measurements of sections missing from the analysis are still marked used, but they
            // are dropped again when results are built.
            var inBand = current.Valid && (!sections.TryGetValue(current.SectionId, out var section) || InBand(section, normalSeconds));
            list.Add((normalSeconds, normalSeconds / quantity, current.Performance, inBand, inBand && current.UseForEpsilon));
        }

        var result = new List<Z2SectionResult>();
        foreach (var (sectionId, items) in working)
        {
            if (!sections.TryGetValue(sectionId, out var section)) continue;
            var used = items.Where(static e => e.used).ToList();
            // Sections with no in-band readings produce no result row.
            if (used.Count == 0) continue;
            var n = used.Count;
            // This is an integer average rounded up for positive sums: ratings 100 and 105 give
            // (205 + 1) / 2 = 103.
            var averageRating = (used.Sum(static e => e.performance) + n - 1) / n;
            var averageTin = used.Average(static e => e.tin);
            // The rating is a percentage, so 103 with an average tin of 20 gives a normal time of
            // 20.6 seconds.
            var normalTime = averageRating / 100.0 * averageTin;
            var epsilonSample = used.Where(static e => e.epsilon).ToList();
            var epsilonTotal = epsilonSample.Sum(static e => e.ti);
            var epsilon = 0.0;
            // Needs at least two epsilon samples and a positive total, otherwise epsilon stays 0.
            if (epsilonSample.Count > 1 && epsilonTotal > 0)
            {
                var avgTi = epsilonSample.Average(static e => e.ti);
                var sumSq = epsilonSample.Sum(e => Math.Pow(e.ti - avgTi, 2));
                epsilon = 1.96 * Math.Sqrt(sumSq) / epsilonTotal;
            }
            // Section numbers are one-based from Order.
            result.Add(new Z2SectionResult(sectionId, section.Order + 1, section.Name, n, averageRating, averageTin, normalTime, epsilon, Soltelix.Core.LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(normalTime)));
        }
        // Rows are sorted by name with ordinal comparison, not by section order.
        return result.OrderBy(static r => r.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Both sums add per-unit normal times of every result section and rerun ComputeSections on
    /// each call.
    /// </summary>
    public static double CycleTimeSeconds(Z2Analysis analysis) => ComputeSections(analysis).Sum(static r => r.NormalTimePerUnitSeconds);
    public static double BasicTimeSeconds(Z2Analysis analysis) => ComputeSections(analysis).Sum(static r => r.NormalTimePerUnitSeconds);

    public static IReadOnlyList<Z2Reading> SectionReadingSeries(Z2Analysis analysis, Guid sectionId)
    {
        var measurements = analysis.Measurements;
        var result = new List<Z2Reading>();
        for (var index = 0; index < measurements.Count; index++)
        {
            var current = measurements[index];
            if (current.SectionId != sectionId) continue;
            // Previous is the prior measurement overall, so the time can span readings of other
            // sections; invalid readings are kept and flagged.
            var previous = index > 0 ? measurements[index - 1] : null;
            var seconds = WorkingSeconds(current, previous, analysis.Interruptions);
            result.Add(new Z2Reading(current.Id, current.CycleNumber, seconds, current.Valid, current.UseForEpsilon));
        }
        return result;
    }

    public static Z2AllowanceResult BuildStandardTime(Z2Analysis analysis)
    {
        var basic = BasicTimeSeconds(analysis);
        // Allowances are percentages of basic time: basic 100, recovery 10, personal 5 and other 3
        // seconds give a total of 118. Setup time is passed through and is not added to that
        // total.
        var recovery = basic * analysis.RecoveryAllowancePercent / 100.0;
        var personal = basic * analysis.PersonalAllowancePercent / 100.0;
        var other = analysis.OtherAllowancesSeconds;
        return new Z2AllowanceResult(basic, recovery, personal, other, basic + recovery + personal + other, analysis.SetupTimeSeconds);
    }

    public static double OverallEpsilon(Z2Analysis analysis)
    {
        var measurements = analysis.Measurements;
        var sections = analysis.Sections.ToDictionary(static s => s.Id);
        // Per cycle, cyc holds every section seen, inBand holds the sections with an in-band
        // epsilon reading, and normal sums those readings' seconds.
        var cyc = new Dictionary<int, HashSet<Guid>>();
        var inBand = new Dictionary<int, HashSet<Guid>>();
        var normal = new Dictionary<int, double>();

        for (var index = 0; index < measurements.Count; index++)
        {
            var current = measurements[index];
            var previous = index > 0 ? measurements[index - 1] : null;
            var seconds = WorkingSeconds(current, previous, analysis.Interruptions);
            var cycle = current.CycleNumber;
            if (!cyc.TryGetValue(cycle, out var set))
            {
                set = [];
                cyc[cycle] = set;
            }
            set.Add(current.SectionId);
            var isInBand = current.Valid &&
                           current.UseForEpsilon &&
                           (!sections.TryGetValue(current.SectionId, out var section) || InBand(section, seconds));
            if (isInBand)
            {
                if (!inBand.TryGetValue(cycle, out var inSet))
                {
                    inSet = [];
                    inBand[cycle] = inSet;
                }
                inSet.Add(current.SectionId);
                normal[cycle] = normal.GetValueOrDefault(cycle) + seconds;
            }
        }

        var completeCycles = new List<double>();
        foreach (var (cycle, allSections) in cyc)
        {
            var inSet = inBand.GetValueOrDefault(cycle);
            // A cycle is complete only when every section seen in it has at least one in-band
            // epsilon reading.
            if (inSet is not null && allSections.All(inSet.Contains))
                completeCycles.Add(normal.GetValueOrDefault(cycle));
        }

        // Fewer than two complete cycles, or a non-positive total, yields 0.
        if (completeCycles.Count < 2) return 0;
        var total = completeCycles.Sum();
        if (total <= 0) return 0;
        var avgX = completeCycles.Average();
        var sumSq = completeCycles.Sum(x => Math.Pow(x - avgX, 2));
        return 1.96 * Math.Sqrt(sumSq) / total;
    }

    /// <summary>
    /// Splits measured time across the categories of one dimension, by each section's tag for that
    /// dimension. Invalid and out-of-band readings are included.
    /// </summary>
    public static IReadOnlyList<Z2CategoryResult> ComputeByCategory(
        Z2Analysis analysis, CategoryCatalog catalog, CategoryDimension dim, bool useL = false)
    {
        var categories = catalog.Values(dim);
        var byId = categories.ToDictionary(static c => c.Id);
        var sections = analysis.Sections.ToDictionary(static s => s.Id);
        var allocatedById = new Dictionary<Guid, double>();
        var measuredById = new Dictionary<Guid, int>();
        double unallocatedSeconds = 0;
        int unallocatedN = 0;
        var measurements = analysis.Measurements;
        for (var index = 0; index < measurements.Count; index++)
        {
            var current = measurements[index];
            var previous = index > 0 ? measurements[index - 1] : null;
            var normalSeconds = WorkingSeconds(current, previous, analysis.Interruptions);
            // With useL, seconds are scaled by the performance rating: 20 seconds at 110 give 22.
            var seconds = useL ? normalSeconds * current.Performance / 100.0 : normalSeconds;
            Guid? tag = null;
            if (sections.TryGetValue(current.SectionId, out var section) &&
                section.CategoryTags.TryGetValue(dim, out var categoryId))
                tag = categoryId;
            // An untagged reading, a reading of an unknown section, or a reading whose tag is
            // absent from the catalog goes to the unallocated bucket.
            if (tag is { } id && byId.ContainsKey(id))
            {
                allocatedById[id] = allocatedById.GetValueOrDefault(id) + seconds;
                measuredById[id] = measuredById.GetValueOrDefault(id) + 1;
            }
            else
            {
                unallocatedSeconds += seconds;
                unallocatedN++;
            }
        }

        // Shares are taken of the grand total including unallocated time, so 30 of 120 seconds
        // gives 0.25.
        var total = allocatedById.Values.Sum() + unallocatedSeconds;
        var result = new List<Z2CategoryResult>();
        foreach (var category in categories.OrderBy(static c => c.Code, StringComparer.Ordinal))
        {
            var seconds = allocatedById.GetValueOrDefault(category.Id);
            var n = measuredById.GetValueOrDefault(category.Id);
            // Categories with no readings are left out.
            if (seconds == 0 && n == 0) continue;
            result.Add(new Z2CategoryResult(category.Code, category.Name, seconds, total > 0 ? seconds / total : 0, n, Soltelix.Core.LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(seconds)));
        }
        // Unallocated time appears as a final row after the categories sorted by code.
        if (unallocatedSeconds > 0 || unallocatedN > 0)
            result.Add(new Z2CategoryResult("<nedefinirano>", "<nedefinirano>", unallocatedSeconds,
                total > 0 ? unallocatedSeconds / total : 0, unallocatedN, Soltelix.Core.LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(unallocatedSeconds)));
        return result;
    }
}
