/*
 * Turns one Z2 study section into plan-time data: per-cycle times, per-parameter summary values
 * and new plan-time points. PerCycle and StudyValues walk the same reading series. Both skip
 * readings that are invalid or fall outside the section's band, then find each reading's
 * measurement by id. ToPoint pairs one per-cycle time with parameter values from the caller to
 * build an included point that records its study, section and cycle.
 */
using Soltelix.Core.Z2;

namespace Soltelix.Core.PlanTime;

public sealed record PlanTimeTakeOverPoint(int? CycleNumber, double Seconds);
public sealed record PlanTimeStudyValue(double Mean, double Min, double Max, int Count);

public static class PlanTimeTakeOver
{
    /// <summary>
    /// Returns null when no computed section row has this id.
    /// </summary>
    public static double? PerStudySeconds(Z2Analysis a, Guid sectionId)
        => Z2Statistics.ComputeSections(a).FirstOrDefault(r => r.SectionId == sectionId)?.NormalTimePerUnitSeconds;

    public static IReadOnlyList<PlanTimeTakeOverPoint> PerCycle(Z2Analysis a, Guid sectionId)
    {
        var section = a.Sections.FirstOrDefault(s => s.Id == sectionId);
        if (section == null) return Array.Empty<PlanTimeTakeOverPoint>();
        // ToDictionary throws if two measurements share an id.
        var byId = a.Measurements.ToDictionary(m => m.Id);
        var output = new List<PlanTimeTakeOverPoint>();
        foreach (var r in Z2Statistics.SectionReadingSeries(a, sectionId))
        {
            if (!r.Valid || !Z2Statistics.InBand(section, r.WorkingSeconds)) continue;
            if (!byId.TryGetValue(r.MeasurementId, out var m)) continue;
            // A quantity of zero or less counts as one unit, which avoids dividing by zero. For
            // example, 120 s at quantity 4 and performance 110 gives 120 / 4 * 110 / 100 = 33 s.
            var q = m.Quantity > 0 ? m.Quantity : 1;
            output.Add(new PlanTimeTakeOverPoint(r.CycleNumber, r.WorkingSeconds / q * m.Performance / 100d));
        }
        return output;
    }

    public static IReadOnlyDictionary<Guid, PlanTimeStudyValue> StudyValues(Z2Analysis a, Guid sectionId)
    {
        var output = new Dictionary<Guid, PlanTimeStudyValue>();
        var section = a.Sections.FirstOrDefault(s => s.Id == sectionId);
        if (section == null) return output;
        var byId = a.Measurements.ToDictionary(m => m.Id);
        var readings = new List<Z2Measurement>();
        foreach (var r in Z2Statistics.SectionReadingSeries(a, sectionId))
        {
            if (!r.Valid || !Z2Statistics.InBand(section, r.WorkingSeconds)) continue;
            if (byId.TryGetValue(r.MeasurementId, out var m)) readings.Add(m);
        }
        foreach (var p in Z2Parameters.ForSection(a, sectionId))
        {
            var values = readings.Select(m => Z2Parameters.ValueOf(m, p.Id)).Where(v => v.HasValue).Select(v => v!.Value).ToList();
            // A parameter with no value on any kept reading gets no entry, so callers must handle
            // missing keys.
            if (values.Count == 0) continue;
            output[p.Id] = new PlanTimeStudyValue(values.Average(), values.Min(), values.Max(), values.Count);
        }
        return output;
    }

    /// <summary>
    /// Uses the analysis default when the measurement holds no value for this parameter.
    /// </summary>
    public static double ReadingValue(Z2Analysis a, Z2Measurement m, Guid parameterId)
        => Z2Parameters.ValueOf(m, parameterId) ?? Z2Parameters.DefaultOf(a, parameterId);

    /// <summary>
    /// The values are copied into a new dictionary, so later changes to the caller's map do not
    /// reach the point.
    /// </summary>
    public static PlanTimePoint ToPoint(Z2Analysis a, Guid sectionId, PlanTimeTakeOverPoint tp, IReadOnlyDictionary<Guid, double> values)
        => new()
        {
            Id = Guid.NewGuid(),
            TimeSeconds = tp.Seconds,
            Included = true,
            Values = new Dictionary<Guid, double>(values),
            Origin = new PlanTimeOrigin
            {
                AnalysisId = a.Id,
                SectionId = sectionId,
                CycleNumber = tp.CycleNumber,
                StudyName = a.Name ?? ""
            },
        };
}
