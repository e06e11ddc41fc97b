namespace Soltelix.Core.Kim;

/// <summary>
/// Seeds multi-table rows from a single assessment's recorded scoring: one row per
/// method the assessment actually reached, in the method's own unit.
/// </summary>
public static class KimMultiTakeOver {
    public static IReadOnlyList<KimMultiRow> Rows(KimAssessment a) {
        var rows = new List<KimMultiRow>();
        foreach (var outcome in KimScoring.Score(a).Methods) {
            var m = outcome.Result;
            // The negated comparison also skips a NaN time factor, which would otherwise divide
            // into NaN intensities.
            if (m is null || !(m.TimeFactor > 0))
                continue;
            rows.Add(new KimMultiRow {
                Id = Guid.NewGuid(),
                Method = outcome.Method,
                Name = a.Name,
                SourceId = a.Id,
                DurationMin = DurationMin(a, outcome.Method),
                // Effort conversion: intensity · time factor = this method's outcome.
                TimeFactor = m.TimeFactor,
                IntensityMen = m.Men / m.TimeFactor,
                IntensityWomen = m.Women / m.TimeFactor,
            });
        }
        return rows;
    }

    /// <summary>The duration this method was evaluated over, in minutes.</summary>
    public static double DurationMin(KimAssessment a, KimMethod m) => m switch {
        KimMethod.Mho => a.Mho?.DurationMin ?? 0,
        KimMethod.Abp => a.Abp?.DurationMin ?? 0,
        KimMethod.Bp => a.Bp?.DurationMin ?? 0,
        KimMethod.Bm => a.Bm?.DurationMin ?? 0,
        KimMethod.Pp when a.Pp is { TimeMode: PpTimeMode.Duration } pp => pp.DurationMin,
        _ => Math.Max(a.Header.TaskDuration.TotalMinutes, 0),
    };
}
