using CyteMex.Data;
using Soltelix.Core.Hierarchy;
using Soltelix.Core.Sync;

namespace CyteMex.UI.Services;

/// <summary>Device-side hierarchy reader: deserializes the synced "Hierarchy"
/// document out of the shared sync store, or returns an empty hierarchy when
/// none is stored.</summary>
public sealed class SqliteHierarchyReader : IHierarchyReader
{
    public const string HierarchyType = "Hierarchy";
    private readonly IDocumentStore _docs;

    public SqliteHierarchyReader(IDocumentStore docs) => _docs = docs;

    /// <summary>
    /// When several Hierarchy documents are stored, only the first one GetByType returns is read.
    /// </summary>
    public Hierarchy GetHierarchy() =>
        _docs.GetByType(HierarchyType).FirstOrDefault() is { } doc
            ? SyncJson.Deserialize<Hierarchy>(doc.PayloadJson)
            : Hierarchy.Empty();
}
