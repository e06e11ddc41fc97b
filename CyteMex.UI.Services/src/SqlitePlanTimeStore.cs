/*
 * Stores plan-time documents as JSON payloads in a shared document store, tagging each record with
 * a fixed type name and the current device id. Every read goes through TryRead, which drops
 * payloads that fail to parse, normalizes the rest and hides any marked as purged. Deletion is
 * soft and can be undone with Restore, while Purge only flags an already deleted record so that no
 * read returns it again.
 */
using CyteMex.Data;
using Soltelix.Core;
using Soltelix.Core.PlanTime;
using Soltelix.Core.Sync;

namespace CyteMex.UI.Services;

public sealed class SqlitePlanTimeStore : IPlanTimeStore
{
    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;
    public const string DocumentType = "PlanTime";

    public SqlitePlanTimeStore(IDocumentStore docs, IDeviceInfo device)
    {
        _docs = docs;
        _device = device;
    }

    /// <summary>
    /// Unparseable and purged records are silently skipped, and the rest are sorted newest first by
    /// their payload's creation time.
    /// </summary>
    public IReadOnlyList<PlanTimeDocument> GetDocuments() =>
        _docs.GetByType(DocumentType)
             .Select(TryRead)
             .OfType<PlanTimeDocument>()
             .Where(d => !d.Purged)
             .OrderByDescending(d => d.CreatedUtc)
             .ToList();

    public PlanTimeDocument? GetDocument(Guid id)
    {
        var doc = _docs.Get(id);
        if (doc is not null && doc.Type == DocumentType)
        {
            var td = TryRead(doc);
            if (td is not null && !td.Purged) return td;
        }
        return null;
    }

    public PlanTimeDocument Create(string name)
    {
        var td = new PlanTimeDocument
        {
            Id = Guid.NewGuid(),
            Name = name,
            CreatedUtc = DateTime.UtcNow
        };
        Save(td);
        return td;
    }

    public void Save(PlanTimeDocument document)
    {
        var existing = _docs.Get(document.Id);
        var payload = SyncJson.Serialize(document);
        // An identical serialized payload means no write, so the stored device id and record are
        // left untouched.
        if (existing is not null && existing.PayloadJson == payload) return;

        // An existing record keeps its first CreatedUtc even if the payload's creation time
        // differs.
        _docs.Save(new SyncDocument
        {
            Id = document.Id,
            Type = DocumentType,
            PayloadJson = payload,
            DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? document.CreatedUtc
        });
    }

    public void Delete(Guid id) => _docs.SoftDelete(id);

    public IReadOnlyList<PlanTimeDocument> GetDeleted() =>
        _docs.GetDeletedByType(DocumentType)
             .Select(TryRead)
             .OfType<PlanTimeDocument>()
             .Where(d => !d.Purged)
             .ToList();

    public void Restore(Guid id) => _docs.Restore(id);

    public void Purge(Guid id)
    {
        // Only soft-deleted records are searched, so calling Purge on a live document does
        // nothing.
        var doc = _docs.GetDeletedByType(DocumentType).FirstOrDefault(d => d.Id == id);
        if (doc is null) return;
        var td = TryRead(doc);
        if (td is null) return;
        td.Purged = true;
        // The record's payload is rewritten in place, so it stays soft-deleted with its purge flag
        // now set.
        doc.PayloadJson = SyncJson.Serialize(td);
        _docs.Save(doc);
    }

    public PlanTimeDocument Duplicate(Guid id, bool includeData, string newName)
    {
        // The copy is freshly deserialized by TryRead, so changing it leaves the stored source
        // record as it was.
        var copy = GetDocument(id)
            ?? throw new InvalidOperationException($"PlanTime {id} not found.");

        StudyDuplicator.Reidentify(copy, Guid.NewGuid());
        copy.Name = newName;
        copy.CreatedUtc = DateTime.UtcNow;
        copy.Purged = false;
        if (!includeData) StudyDuplicator.ClearData(copy);
        Save(copy);
        return copy;
    }

    private static PlanTimeDocument? TryRead(SyncDocument doc)
    {
        PlanTimeDocument? td;
        // Only JSON parse errors are swallowed; any other exception from deserializing or
        // normalizing reaches the caller.
        try
        {
            td = SyncJson.Deserialize<PlanTimeDocument>(doc.PayloadJson);
        }
        catch (System.Text.Json.JsonException) { return null; }
        if (td is null) return null;
        td = PlanTimeNormalizer.Normalize(td);
        // The store record's id wins over whatever id the payload carries.
        td.Id = doc.Id;
        return td;
    }
}
