/*
 * Compares two Z2 analyses section by section. Sections are matched by name, ignoring surrounding
 * whitespace and letter case. Normal times per unit are summed for each name, and each matched
 * name gets the reference time as a percentage of the subject time. Names found in only one
 * analysis, or with no positive time, are listed as unmatched, and an overall percentage is taken
 * over the matched sums.
 */
namespace Soltelix.Core.Z2;

public sealed record Z2ComparisonResult(
    double OverallPercent,
    IReadOnlyList<Z2ComparisonSection> Sections,
    IReadOnlyList<string> UnmatchedSubjectSections,
    IReadOnlyList<string> UnmatchedReferenceSections);

public static class Z2Comparison
{
    public static Z2ComparisonResult Compare(Z2Analysis subject, Z2Analysis reference)
    {
        var subjectSections = Z2Statistics.ComputeSections(subject);
        var referenceSections = Z2Statistics.ComputeSections(reference);
        // Grouping treats a name that occurs several times in one analysis as one section with
        // summed times.
        var subjectByKey = subjectSections.GroupBy(s => Key(s.Name)).ToDictionary(g => g.Key, g => g.ToList());
        var referenceByKey = referenceSections.GroupBy(s => Key(s.Name)).ToDictionary(g => g.Key, g => g.ToList());

        var matched = new List<Z2ComparisonSection>();
        var unmatchedSubject = new List<string>();
        var matchedKeys = new HashSet<string>();

        // Walking the raw subject sections keeps the output in order of first appearance, and a
        // name missing from the computed statistics still gets reported.
        foreach (var group in subject.Sections.GroupBy(s => Key(s.Name)).OrderBy(g => g.Min(s => s.Order)).ToList())
        {
            var key = group.Key;
            var name = group.OrderBy(s => s.Order).First().Name;
            // Shifts the earliest Order up by one, so an Order of 0 becomes 1.
            var formOrder = group.OrderBy(s => s.Order).First().Order + 1;
            if (!subjectByKey.TryGetValue(key, out var subjectGroup) ||
                !referenceByKey.TryGetValue(key, out var referenceGroup))
            {
                unmatchedSubject.Add(name);
                continue;
            }

            var subjectSeconds = subjectGroup.Sum(s => s.NormalTimePerUnitSeconds);
            var referenceSeconds = referenceGroup.Sum(s => s.NormalTimePerUnitSeconds);
            // Names with a nonpositive sum on either side count as unmatched subject sections, and
            // their keys are never recorded as matched.
            if (subjectSeconds <= 0 || referenceSeconds <= 0)
            {
                unmatchedSubject.Add(name);
                continue;
            }

            double performance;
            if (subjectGroup.Count == 1)
            {
                performance = subjectGroup[0].AvgPerformance;
            }
            else
            {
                // Several occurrences: summed normal time over summed measured time.
                var totalAvgSeconds = subjectGroup.Sum(s => s.AvgTimePerUnitSeconds);
                // For example, normal times of 30s and 30s over measured times of 40s and 35s give
                // 60 / 75 * 100 = 80.
                performance = totalAvgSeconds > 0
                    ? subjectSeconds / totalAvgSeconds * 100.0
                    : 0.0;
            }

            matchedKeys.Add(key);
            // A reference time of 40s against a subject time of 50s gives 80.
            matched.Add(new Z2ComparisonSection(
                name,
                formOrder,
                subjectSeconds,
                referenceSeconds,
                referenceSeconds / subjectSeconds * 100.0,
                performance));
        }

        var referenceGroups = reference.Sections.GroupBy(s => Key(s.Name)).OrderBy(g => g.Min(s => s.Order)).ToList();
        var unmatchedReference = new List<string>();
        foreach (var group in referenceGroups)
        {
            if (!matchedKeys.Contains(group.Key))
            {
                unmatchedReference.Add(group.OrderBy(s => s.Order).First().Name);
            }
        }

        var subjectTotalMatchedSeconds = matched.Sum(m => m.SubjectSeconds);
        // Weighted by time: subject 10s and 30s against reference 20s and 20s gives 100, not the
        // mean of 200 and 66.7.
        var overall = subjectTotalMatchedSeconds <= 0
            ? 0.0
            : matched.Sum(m => m.ReferenceSeconds) / subjectTotalMatchedSeconds * 100.0;

        return new Z2ComparisonResult(
            overall,
            matched,
            unmatchedSubject,
            unmatchedReference);
    }

    private static string Key(string name) => name.Trim().ToUpperInvariant();
}
