/*
 * Encodes which M codes may pair with each V code and derives the reverse map from that one table,
 * so the two directions cannot disagree. All lookups ignore case. Violation is the entry point
 * that turns an incompatible pair into an MvViolation carrying the M codes the V code allows.
 */
namespace Soltelix.Core.Categories;

public static class RefaMethodology
{
    static readonly Dictionary<string, string[]> AllowedMByV = new(StringComparer.OrdinalIgnoreCase)
    {
        ["G"] = ["MH", "MN", "MA"],
        ["Vsv"] = ["MS", "MZ"],
        ["Vsk"] = ["MZ", "MS"],
        ["Vp"] = ["MP"],
        ["F"] = ["MX", "MZ", "MS"],
        ["N"] = ["MX", "MS"],
        ["Er"] = ["ME"],
    };

    /// <summary>
    /// Inverts the table by flattening it to (M, V) pairs and grouping by M; for example, MZ
    /// appears under Vsv, Vsk and F, so its entry lists those three V codes.
    /// </summary>
    static readonly Dictionary<string, string[]> AllowedVByM = AllowedMByV
        .SelectMany(kv => kv.Value.Select(m => (m, v: kv.Key)))
        .GroupBy(x => x.m, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.Select(x => x.v).ToArray(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A V code missing from the table yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> AllowedMCodes(string vCode) =>
        AllowedMByV.TryGetValue(vCode, out var v) ? v : [];

    public static IReadOnlyList<string> AllowedVCodes(string mCode) =>
        AllowedVByM.TryGetValue(mCode, out var v) ? v : [];

    /// Only a code *defined by this methodology* constrains its partner; a custom
    /// category is the catalog's to police, not this table's.
    public static bool IsCompatible(string mCode, string vCode) =>
        !AllowedMByV.TryGetValue(vCode, out var ms) || !AllowedVByM.ContainsKey(mCode) ||
        ms.Contains(mCode, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Produces one "V only with M1, M2" clause per V code, joined with semicolons.
    /// </summary>
    public static string Describe() => string.Join("; ",
        AllowedMByV.Select(kv => $"{kv.Key} only with {string.Join(", ", kv.Value)}"));

    /// <summary>
    /// Blank codes and compatible pairs yield null. For example, ("MH", "Vp") gives a violation
    /// listing MP, while ("MH", "X1") and ("MQ", "G") give null because X1 and MQ are not codes
    /// this table defines.
    /// </summary>
    public static MvViolation? Violation(string mCode, string vCode) =>
        string.IsNullOrWhiteSpace(mCode) || string.IsNullOrWhiteSpace(vCode) || IsCompatible(mCode, vCode)
            ? null : new MvViolation(mCode, vCode, AllowedMCodes(vCode));
}
