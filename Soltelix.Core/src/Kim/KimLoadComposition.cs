namespace Soltelix.Core.Kim;

/// <summary>
/// Several LHC loads combined into one: the frequency-weighted mean mass and the summed frequency
/// of the included rows, taken over into the assessment's LHC input.
/// </summary>
public static class KimLoadComposition
{
    /// <summary>The LHC form's frequency limit.</summary>
    public const int MaxFrequency = 2500;

    /// <summary>Σ(mass × frequency) / Σ frequency over the included rows; 0 without frequency.</summary>
    public static double CompositeMass(IReadOnlyList<KimLoadRow> rows)
    {
        var total = TotalFrequency(rows);
        return total > 0 ? rows.Where(r => r.Include).Sum(r => r.MassKg * r.Frequency) / total : 0;
    }

    public static int TotalFrequency(IReadOnlyList<KimLoadRow> rows) => rows.Where(r => r.Include).Sum(r => r.Frequency);

    public static bool CanTransfer(IReadOnlyList<KimLoadRow> rows) => TotalFrequency(rows) > 0 && CompositeMass(rows) > 0;

    /// <summary>
    /// Writes the composite mass (two decimals) and the total frequency (at most 2500) into the
    /// LHC input. False when there is no LHC input or nothing to take over.
    /// </summary>
    public static bool Transfer(KimAssessment a)
    {
        if (a.Lhc is not { } lhc || !CanTransfer(a.LoadRows)) return false;
        lhc.LoadMassKg = Math.Round(CompositeMass(a.LoadRows), 2, MidpointRounding.AwayFromZero);
        lhc.FrequencyPerDay = Math.Min(TotalFrequency(a.LoadRows), MaxFrequency);
        return true;
    }
}
