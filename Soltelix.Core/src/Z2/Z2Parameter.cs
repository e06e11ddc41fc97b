using Soltelix.Core.Categories;

namespace Soltelix.Core.Z2;

// Ported from Z2Parameter.cs.
/// <summary>A side value recorded at every cycle, beside performance and quantity.</summary>
public sealed class Z2Parameter
{
    public Guid Id { get; set; }
    /// <summary>
    /// Null makes the parameter analysis-wide, listed for every section.
    /// </summary>
    public Guid? SectionId { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Symbol { get; set; } = "";
    public double Default { get; set; }
}

// Ported from Z2Parameters.cs.
public static class Z2Parameters
{
    public static IReadOnlyList<Z2Parameter> ForSection(Z2Analysis a, Guid sectionId)
        => a.Parameters.Where(p => p.SectionId == sectionId || p.SectionId == null).ToList();

    /// <summary>
    /// An unknown id yields 0.
    /// </summary>
    public static double DefaultOf(Z2Analysis a, Guid parameterId)
        => a.Parameters.FirstOrDefault(p => p.Id == parameterId)?.Default ?? 0;
    /// <summary>
    /// Null means no value was recorded, which is distinct from a recorded 0.
    /// </summary>
    public static double? ValueOf(Z2Measurement m, Guid parameterId)
        => m.ParameterValues.TryGetValue(parameterId, out double v) ? v : null;
    public static int ValueCount(Z2Analysis a, Guid parameterId)
        => a.Measurements.Count(m => m.ParameterValues.ContainsKey(parameterId));
    public static bool RemoveParameter(Z2Analysis a, Guid parameterId)
    {
        // False when no parameter has that id. Measurement values are then left untouched.
        if (a.Parameters.RemoveAll(p => p.Id == parameterId) == 0) return false;
        foreach (Z2Measurement m in a.Measurements) m.ParameterValues.Remove(parameterId);
        return true;
    }
    public static int RemoveSectionParameters(Z2Analysis a, Guid sectionId)
    {
        // The ids are collected first because RemoveParameter changes a.Parameters, which cannot
        // be enumerated while it is changed.
        List<Guid> ids = a.Parameters.Where(p => p.SectionId == sectionId).Select(p => p.Id).ToList();
        foreach (Guid id in ids) RemoveParameter(a, id);
        return ids.Count;
    }
}

// Ported from Z2ParameterLabel.cs.
/// <summary>How a parameter is named on the form, in the bar above it and in its values' headers.</summary>
public static class Z2ParameterLabel
{
    /// <summary>"length (mm)", or just "length" with no unit recorded.</summary>
    public static string Full(Z2Parameter p)
        => string.IsNullOrWhiteSpace(p.Unit) ? p.Name : p.Name + " (" + p.Unit + ")";

    /// <summary>The code the row is addressed by. The symbol as recorded; if there is none, the unit, and then the name's first three letters.</summary>
    public static string Short(Z2Parameter p)
    {
        // The symbol is trimmed, but the unit is returned as stored.
        if (!string.IsNullOrWhiteSpace(p.Symbol)) return p.Symbol.Trim();
        if (!string.IsNullOrWhiteSpace(p.Unit)) return p.Unit;
        return (p.Name ?? "").Length <= Z2ParameterSymbols.MaxLength ? p.Name ?? "" : p.Name!.Substring(0, Z2ParameterSymbols.MaxLength);
    }
}

// Ported from Z2ParameterSymbols.cs.
/// <summary>Proposes short codes for parameters, so that two with the same shortening don't end up with the same code.</summary>
public static class Z2ParameterSymbols
{
    public const int MaxLength = 3;

    public static string Normalize(string? s) => (s ?? "").Trim();
    public static bool Same(string? a, string? b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>The head of the unit, else of the name, if not taken; otherwise a numbered variant.</summary>
    public static string Propose(string name, string unit, IEnumerable<string> taken)
    {
        // Taken codes are compared trimmed and case-insensitively, and blank ones are ignored.
        List<string> takenList = taken.Select(Normalize).Where(t => t.Length > 0).ToList();
        bool Free(string s) => !takenList.Any(t => string.Equals(t, s, StringComparison.OrdinalIgnoreCase));

        var candidates = new[] { Head(unit, MaxLength), Head(name, MaxLength) }
            .Where(c => c.Length > 0).ToList();
        // With both unit and name blank there is nothing to propose, so the result is empty.
        if (candidates.Count == 0) return "";

        foreach (string candidate in candidates)
            if (Free(candidate)) return candidate;

        // v2, v3...
        string stem = Head(candidates[0], Math.Max(1, MaxLength - 1));
        for (int n = 2; ; n++)
        {
            string proposal = stem + n;
            if (Free(proposal)) return proposal;
        }
    }

    /// <summary>The codes already in use among the given parameters.</summary>
    public static IReadOnlyList<string> TakenFor(IEnumerable<Z2Parameter> siblings)
        => siblings.Select(Z2ParameterLabel.Short).Where(s => s.Length > 0).ToList();

    public static void FillBlankSymbols(IList<Z2Parameter> working, IEnumerable<string> taken)
    {
        // Symbols already set in the working list count as taken before any blank is filled, so a
        // proposal cannot clash with a later sibling.
        List<string> all = taken.Concat(
            working.Where(p => Normalize(p.Symbol).Length > 0).Select(p => p.Symbol)).ToList();
        foreach (Z2Parameter p in working)
        {
            if (Normalize(p.Symbol).Length > 0) continue;
            p.Symbol = Propose(p.Name, p.Unit, all);
            // Adding each proposal keeps two blank parameters in one pass from getting the same
            // code.
            all.Add(p.Symbol);
        }
    }

    private static string Head(string s, int n)
    {
        string t = Normalize(s);
        return t.Length <= n ? t : t.Substring(0, n);
    }
}
