namespace Soltelix.Core.Kim;

/// <summary>
/// Clean-up applied to a multi document: keeps null values and empty ids out, and
/// keeps negative or NaN intensities and durations from reaching the scorer.
/// </summary>
public static class KimMultiNormalizer {
    public static KimMultiDocument Normalize(KimMultiDocument d) {
        d.Name ??= "";
        d.Workplace ??= "";
        d.Description ??= "";
        d.Rows ??= new();

        // Null entries are dropped before the loop touches their members.
        d.Rows.RemoveAll(r => r is null);
        foreach (var r in d.Rows) {
            r.Name ??= "";
            // Empty ids are replaced so RemoveRow and MoveRow can address every row.
            if (r.Id == Guid.Empty)
                r.Id = Guid.NewGuid();
            // An enum value the current code does not define turns the row into not assessed
            // rather than reaching the scorer's switches.
            if (r.Method is { } m && !Enum.IsDefined(m))
                r.Method = null;
            r.DurationMin = Clean(r.DurationMin);
            r.TimeFactor = Clean(r.TimeFactor);
            r.IntensityMen = Clean(r.IntensityMen);
            r.IntensityWomen = Clean(r.IntensityWomen);
        }
        return d;
    }

    /// <summary>
    /// Zero stands for "missing", which the scorer already treats as not positive.
    /// </summary>
    static double Clean(double v) => double.IsFinite(v) && v > 0 ? v : 0;
}
