namespace Soltelix.Core.Kim;

/// <summary>
/// Scoring for the KIM multi table: the weighted external-load model combining
/// several rows per method.
/// </summary>
public static class KimMulti {
    /// <summary>Maximum number of rows in one table.</summary>
    public const int MaxRows = 24;

    /// <summary>
    /// Linear types (MHO, BP) read the time factor directly as hours of peak
    /// equivalent intensity; the rest model recovery (time-fraction load) and
    /// carry an exponent on the rated duration.
    /// </summary>
    public static bool IsLinear(KimMethod m) => m is KimMethod.Mho or KimMethod.Bp;

    /// <summary>Time factor of a rated total duration (minutes).</summary>
    public static double TimeFactor(double minutes) =>
        minutes > 0 ? 0.56 + 0.44 * Math.Sqrt(minutes) : 0;

    /// <summary>Inverse of <see cref="TimeFactor"/> (duration-model methods).</summary>
    public static double LoadMinutes(double timeFactor) {
        // Solves TimeFactor for minutes: a factor of 2.32 gives (2.32 − 0.56) / 0.44 = 4, so 16
        // minutes. Factors at or below 0.56 map to 0 minutes.
        double s = (timeFactor - 0.56) / 0.44;
        return s > 0 ? s * s : 0;
    }

    /// <summary>Time factor derived from a row's method and measured duration.</summary>
    public static double? TimeFactorOf(KimMethod method, double durationMin) =>
        method switch {
            KimMethod.Mho or KimMethod.Bp => durationMin > 0 ? durationMin / 60.0 : 0,
            KimMethod.Abp or KimMethod.Bm => TimeFactor(durationMin),
            _ => null,
        };

    /// <summary>
    /// Row completeness: not assessed (row ignored); scored (with a measured
    /// duration when required); or incomplete (method chosen but no intensity,
    /// or duration required but missing).
    /// </summary>
    public static KimMultiRowState State(KimMultiRow r, bool requireDuration = false) {
        // The duration check comes before the method check, so with requireDuration even a row
        // without a method reports Incomplete rather than NotAssessed.
        if (requireDuration && !Positive(r.DurationMin))
            return KimMultiRowState.Incomplete;
        if (r.Method is null)
            return KimMultiRowState.NotAssessed;
        // One positive intensity is enough to score; the other sex then contributes 0.
        return Positive(r.TimeFactor) && (Positive(r.IntensityMen) || Positive(r.IntensityWomen))
            ? KimMultiRowState.Scored
            : KimMultiRowState.Incomplete;
    }

    public static KimMultiSummary Summarise(
        IReadOnlyList<KimMultiRow> rows, bool requireDuration = false) {
        var results = new List<KimMultiRowResult>(rows.Count);
        foreach (var r in rows) {
            var state = State(r, requireDuration);
            if (state != KimMultiRowState.Scored) {
                results.Add(new KimMultiRowResult(r, state, 0, 0, null, null));
                continue;
            }
            // Normalised rows are already non-negative; the clamp keeps unnormalised input from
            // subtracting load.
            double intMen = Math.Max(r.IntensityMen, 0);
            double intWomen = Math.Max(r.IntensityWomen, 0);
            results.Add(new KimMultiRowResult(r, state,
                r.TimeFactor * intMen, r.TimeFactor * intWomen,
                EightHourFactor(r) is { } c ? c * intMen : null,
                EightHourFactor(r) is { } w ? w * intWomen : null));
        }

        var methods = new List<KimMultiTypeSummary>();
        // Method summaries follow enum declaration order; methods with no scored rows are left
        // out.
        foreach (KimMethod method in Enum.GetValues<KimMethod>()) {
            var of = results
                .Where(x => x.State == KimMultiRowState.Scored && x.Row.Method == method).ToList();
            if (of.Count == 0)
                continue;
            methods.Add(new KimMultiTypeSummary(method,
                of.Sum(x => Minutes(x.Row)), of.Count,
                Total(method, of, x => Math.Max(x.Row.IntensityMen, 0)),
                Total(method, of, x => Math.Max(x.Row.IntensityWomen, 0))));
        }

        var notAssessed = results.Where(x => x.State == KimMultiRowState.NotAssessed).ToList();
        // Covered time and count include not-assessed rows but exclude incomplete ones.
        return new KimMultiSummary(results, methods,
            notAssessed.Sum(x => Minutes(x.Row)), notAssessed.Count,
            results.Where(x => x.State != KimMultiRowState.Incomplete).Sum(x => Minutes(x.Row)),
            results.Count(x => x.State != KimMultiRowState.Incomplete));
    }

    static double Total(
        KimMethod method, List<KimMultiRowResult> scored, Func<KimMultiRowResult, double> intensity) {
        if (IsLinear(method))
            return scored.Sum(x => x.Row.TimeFactor * intensity(x));

        // Duration model: weighted recovery load, heaviest rows first regardless
        // of the order they were entered.
        double total = 0, cumulative = 0;
        // Each row adds the slice of the time-factor curve between the minutes already accumulated
        // and the minutes after it. Because the curve flattens, heavier rows taken first get the
        // larger slices, so entry order never changes the result. Example: rows with factors 2.32
        // (16 min) and 1.88 (9 min) give slices TF(16) − TF(0) = 2.32 and TF(25) − TF(16) = 0.44.
        foreach (var x in scored.OrderByDescending(intensity)) {
            double next = cumulative + LoadMinutes(x.Row.TimeFactor);
            // TimeFactor(0) is 0, not 0.56, so the first row receives its full own time factor.
            total += intensity(x) * (TimeFactor(next) - TimeFactor(cumulative));
            cumulative = next;
        }
        return total;
    }

    /// <summary>
    /// Called only for scored rows, whose Method is known to be set.
    /// </summary>
    static double? EightHourFactor(KimMultiRow r) {
        if (IsLinear(r.Method!.Value))
            return 8;
        if (!Positive(r.DurationMin))
            return null;
        // Scales the row's load minutes to a 480-minute shift in proportion to the measured
        // duration. Example: factor 2.32 (16 min) over 60 measured minutes gives 128 minutes, so
        // TF(128) ≈ 5.54.
        return TimeFactor(LoadMinutes(r.TimeFactor) * 480 / r.DurationMin);
    }

    // A row with no usable duration contributes no time.
    static double Minutes(KimMultiRow r) => Positive(r.DurationMin) ? r.DurationMin : 0;

    /// <summary>
    /// Rejects NaN and infinities as well as zero and negatives.
    /// </summary>
    static bool Positive(double v) => double.IsFinite(v) && v > 0;
}
