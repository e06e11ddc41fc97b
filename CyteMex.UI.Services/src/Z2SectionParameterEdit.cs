using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// Applies a section's complete parameter list (name/symbol/unit/default) from the editor to the lab.
public static class Z2SectionParameterEdit
{
    public static void Apply(IZ2Store store, Guid analysisId, Guid sectionId,
        IReadOnlyList<Z2Parameter> before, IReadOnlyList<Z2Parameter> after)
    {
        // Names are trimmed and symbols normalized before comparing, so whitespace-only edits
        // match the old row; a row whose trimmed name is empty counts as deleted.
        var wanted = after.Select(p => (p.Id, Name: p.Name.Trim(), Symbol: Z2ParameterSymbols.Normalize(p.Symbol), p.Unit, p.Default))
            .Where(p => p.Name.Length > 0).ToList();
        var wantedIds = wanted.Select(p => p.Id).ToHashSet();
        // Removals first, so a row renamed onto a deleted one's symbol never collides with it.
        foreach (var p in before.Where(p => !wantedIds.Contains(p.Id))) store.RemoveParameter(analysisId, p.Id);
        // Keyed by Id, so duplicate Ids in before throw here.
        var existing = before.ToDictionary(p => p.Id);
        foreach (var p in wanted)
        {
            if (existing.TryGetValue(p.Id, out var old))
            {
                // Only changed rows are written; an unchanged list makes no store calls.
                if (old.Name != p.Name || old.Symbol != p.Symbol || old.Unit != p.Unit || old.Default != p.Default)
                    store.UpdateParameter(analysisId, p.Id, p.Name, p.Symbol, p.Unit, p.Default);
            }
            else store.AddParameter(analysisId, sectionId, p.Name, p.Symbol, p.Unit, p.Default);
        }
    }
}
