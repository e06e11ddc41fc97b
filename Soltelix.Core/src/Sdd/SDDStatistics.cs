/*
 * Aggregates an SDD system's events into totals per category, per activity and per index. Each
 * public Compute method first sorts the events with Chronological, then walks them in order and
 * asks EventDuration for the gap to the immediately preceding event, so a duration always depends
 * on its neighbour in time and not on any filter. Seconds and counts build up in dictionaries
 * keyed by id or index, and events with no usable key go to an unset bucket. A second pass turns
 * the sums into fractions, averages and formatted durations, and guards every division against a
 * zero total.
 */
using System.Collections.Generic;
using System.Linq;

namespace Soltelix.Core.Sdd;

/// <summary>
/// Statistics over the recorded events of an SDD system: totals per category, per activity and per
/// index. An event's duration is the time since the previous event in chronological order, and it
/// counts only when the event is connected.
/// </summary>
public static class SddStatistics
{
    /// <summary>Category totals per catalog category. <c>useL</c> scales each duration by the event's
    /// performance percentage; <c>index</c> null covers all events, otherwise only those with that index.</summary>
    public static System.Collections.Generic.IReadOnlyList<SddCategoryResult> Compute(
        SddAnalysis analysis,
        SddSystem system,
        Categories.CategoryCatalog catalog,
        Categories.CategoryDimension dim,
        bool useL,
        bool includeUnset,
        int? index = null)
    {
        var categories = catalog.Values(dim);
        // These lookups check that a resolved category belongs to the chosen dimension.
        // ToDictionary throws if the catalog yields the same id twice, and the same holds for
        // activity ids on the next line.
        var byId = categories.ToDictionary(c => c.Id);
        var activityById = analysis.Activities.ToDictionary(a => a.Id);

        var secPerCat = new System.Collections.Generic.Dictionary<System.Guid, double>();
        var countPerCat = new System.Collections.Generic.Dictionary<System.Guid, int>();
        double unsetSeconds = 0;
        int unsetCount = 0;

        var chrono = Chronological(system);
        for (int i = 0; i < chrono.Count; i++)
        {
            var current = chrono[i];
            // The duration is taken before the index filter and is measured against the preceding
            // event of any index. An index-2 event that follows an index-1 event still gets the
            // full gap from that index-1 event, so the filtered totals match the same events in an
            // unfiltered run.
            double seconds = EventDuration(i > 0 ? chrono[i - 1] : null, current, useL);
            if (index != null && current.Index != index.Value)
            {
                continue;
            }

            // Precedence: exclusive override > activity tag > unset bucket.
            System.Guid? target = null;
            // An exclusive event's override wins even when its id is not in the catalog. Such an
            // event then lands in the unset bucket at the check below instead of falling back to
            // its activity tag.
            if (current.Exclusive && current.CategoryOverrides.TryGetValue(dim, out var over))
            {
                target = over;
            }
            else if (current.ActivityId != null
                     && activityById.TryGetValue(current.ActivityId.Value, out var activity)
                     && activity.CategoryTags.TryGetValue(dim, out var tag))
            {
                target = tag;
            }

            // Targets outside this dimension's catalog values count as unset, just like events
            // that have no target at all.
            if (target != null && byId.ContainsKey(target.Value))
            {
                secPerCat[target.Value] = secPerCat.GetValueOrDefault(target.Value) + seconds;
                countPerCat[target.Value] = countPerCat.GetValueOrDefault(target.Value) + 1;
            }
            else
            {
                unsetSeconds += seconds;
                unsetCount++;
            }
        }

        double totalSeconds = secPerCat.Values.Sum();         // unset excluded
        int totalCount = countPerCat.Values.Sum();            // unset excluded
        // Example: category A has 60 s, B has 30 s and unset has 10 s. With includeUnset the
        // shares are taken of 100 s, so A is 0.6. Without it they are taken of 90 s, so A is about
        // 0.667 and the category rows alone add up to 1.
        double sharedSeconds = includeUnset ? totalSeconds + unsetSeconds : totalSeconds;
        int sharedCount = includeUnset ? totalCount + unsetCount : totalCount;

        var results = new System.Collections.Generic.List<SddCategoryResult>();
        foreach (var category in categories.OrderBy(c => c.Code, System.StringComparer.Ordinal))
        {
            var seconds = secPerCat.GetValueOrDefault(category.Id);
            var count = countPerCat.GetValueOrDefault(category.Id);
            // A category whose events all had zero duration, such as first or disconnected events,
            // still gets a row because its count is above zero.
            if (seconds == 0 && count == 0)
            {
                continue;                                      // categories without events get no row
            }

            results.Add(new SddCategoryResult(
                category.Code,
                category.Name,
                seconds,
                sharedSeconds > 0 ? seconds / sharedSeconds : 0,
                count,
                sharedCount > 0 ? (double)count / sharedCount : 0,
                count > 0 ? seconds / count : 0,
                LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(seconds)));
        }

        // The unset row comes last, after the categories ordered by code. It appears only when
        // unset time was also part of the shares' denominator.
        if (includeUnset && (unsetSeconds > 0 || unsetCount > 0))
        {
            results.Add(new SddCategoryResult(
                "<nedefinirano>",
                "<nedefinirano>",
                unsetSeconds,
                sharedSeconds > 0 ? unsetSeconds / sharedSeconds : 0,
                unsetCount,
                sharedCount > 0 ? (double)unsetCount / sharedCount : 0,
                unsetCount > 0 ? unsetSeconds / unsetCount : 0,
                LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(unsetSeconds)));
        }

        return results;
    }

    /// <summary>Totals per activity. Activities without events get no row; events whose activity is
    /// missing or unknown fold into the unset row.</summary>
    public static System.Collections.Generic.IReadOnlyList<SddActivityResult> ComputeByActivity(
        SddAnalysis analysis,
        SddSystem system,
        bool useL,
        int? index = null)
    {
        var byId = analysis.Activities.ToDictionary(a => a.Id);
        var secPerActivity = new System.Collections.Generic.Dictionary<System.Guid, double>();
        var countPerActivity = new System.Collections.Generic.Dictionary<System.Guid, int>();
        double unsetSeconds = 0;
        int unsetCount = 0;

        var chrono = Chronological(system);
        for (int i = 0; i < chrono.Count; i++)
        {
            var current = chrono[i];
            double seconds = EventDuration(i > 0 ? chrono[i - 1] : null, current, useL);
            if (index != null && current.Index != index.Value)
            {
                continue;
            }

            if (current.ActivityId != null && byId.ContainsKey(current.ActivityId.Value))
            {
                var id = current.ActivityId.Value;
                secPerActivity[id] = secPerActivity.GetValueOrDefault(id) + seconds;
                countPerActivity[id] = countPerActivity.GetValueOrDefault(id) + 1;
            }
            else
            {
                unsetSeconds += seconds;
                unsetCount++;
            }
        }

        // Unlike Compute, this total always includes unset time. With a positive total, all row
        // fractions, the unset row included, add up to 1.
        double totalSeconds = secPerActivity.Values.Sum() + unsetSeconds;
        var results = new System.Collections.Generic.List<SddActivityResult>();
        // Rows follow ordinal name order, so lower-case names sort after all upper-case ones.
        foreach (var activity in analysis.Activities.OrderBy(a => a.Name, System.StringComparer.Ordinal))
        {
            double seconds = secPerActivity.GetValueOrDefault(activity.Id);
            int count = countPerActivity.GetValueOrDefault(activity.Id);
            if (seconds == 0 && count == 0)
            {
                continue;
            }

            results.Add(new SddActivityResult(
                activity.Id,
                activity.Name,
                seconds,
                totalSeconds > 0 ? seconds / totalSeconds : 0,
                count,
                count > 0 ? seconds / count : 0,
                LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(seconds)));
        }

        if (unsetSeconds > 0 || unsetCount > 0)
        {
            // Guid.Empty marks the unset row in place of an activity id.
            results.Add(new SddActivityResult(
                System.Guid.Empty,
                "<nedefinirano>",
                unsetSeconds,
                totalSeconds > 0 ? unsetSeconds / totalSeconds : 0,
                unsetCount,
                unsetCount > 0 ? unsetSeconds / unsetCount : 0,
                LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(unsetSeconds)));
        }

        return results;
    }

    /// <summary>Seconds and event count per index, in ascending index order.</summary>
    public static System.Collections.Generic.IReadOnlyList<SddIndexResult> ComputeIndexSummary(
        SddSystem system,
        bool useL)
    {
        // Every event counts here, whatever its activity or category. The sorted dictionaries give
        // ascending index order without a separate sort.
        var secPerIndex = new System.Collections.Generic.SortedDictionary<int, double>();
        var countPerIndex = new System.Collections.Generic.SortedDictionary<int, int>();
        var chrono = Chronological(system);
        for (int i = 0; i < chrono.Count; i++)
        {
            var current = chrono[i];
            double seconds = EventDuration(i > 0 ? chrono[i - 1] : null, current, useL);
            secPerIndex[current.Index] = secPerIndex.GetValueOrDefault(current.Index) + seconds;
            countPerIndex[current.Index] = countPerIndex.GetValueOrDefault(current.Index) + 1;
        }

        double total = secPerIndex.Values.Sum();
        // The loop gives both dictionaries the same keys, so the countPerIndex lookup cannot miss.
        return secPerIndex.Keys
            .Select(index => new SddIndexResult(
                index,
                secPerIndex[index],
                total > 0 ? secPerIndex[index] / total : 0,
                countPerIndex[index],
                LegacyDateTime.LegacyDateTimeFormatter.FormatDurationHms(secPerIndex[index])))
            .ToList();
    }

    // Events in timestamp order; ties keep their list order.
    public static System.Collections.Generic.List<SddEvent> Chronological(SddSystem system)
    {
        return system.Events.OrderBy(e => e.TimestampUtc).ToList();
    }

    public static double EventDuration(SddEvent? previous, SddEvent current, bool useL)
    {
        // The earliest event has no predecessor, and a disconnected event adds no time. In both
        // cases the callers still count the event once in their totals.
        if (previous == null || !current.Connected)
        {
            return 0;
        }

        double seconds = (current.TimestampUtc - previous.TimestampUtc).TotalSeconds;
        if (!useL)
        {
            return seconds;
        }

        // The performance percentage comes from the current event, not the previous one. For
        // example, a 40 s gap at 90 gives 36 s.
        return seconds * current.Performance / 100;
    }
}
