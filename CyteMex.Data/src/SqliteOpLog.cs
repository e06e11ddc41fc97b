using Microsoft.EntityFrameworkCore;
using CyteMex.Data.Merge;

namespace CyteMex.Data;

/// <summary>EF‑Core implementation of <see cref="IOpLog"/>: the op-log tables
/// (`Ops` / `SyncDocState`) realised as <see cref="SyncDbContext"/> tables, so
/// op-logged saves join the caller's EF transaction exactly like the single-row Outbox/SyncState.
/// Scales O(ops since last push).</summary>
public sealed class SqliteOpLog : IOpLog
{
    /// <summary>
    /// Each method opens its own short-lived context from the factory, except the Append overload
    /// that takes a caller's context.
    /// </summary>
    private readonly IDbContextFactory<SyncDbContext> _factory;
    public SqliteOpLog(IDbContextFactory<SyncDbContext> factory) => _factory = factory;

    public void Append(Guid documentId, string documentType, IReadOnlyList<OpRecord> ops, string? baseJsonIfFirst = null)
    {
        // An empty batch writes nothing, so no context is opened and no base snapshot is taken.
        if (ops.Count == 0) return;
        using var db = _factory.CreateDbContext(); Append(db, documentId, documentType, ops, baseJsonIfFirst); db.SaveChanges();
    }

    /// <summary>
    /// Adds to the caller's context without saving; the ops and any new base row commit only when
    /// the caller saves, so they share its transaction.
    /// </summary>
    public void Append(SyncDbContext db, Guid documentId, string documentType,
        IReadOnlyList<OpRecord> ops, string? baseJsonIfFirst = null)
    {
        if (ops.Count == 0) return;
        // First op ever for this document: snapshot the parent state as local-changes base
        // (the value baseJsonIfFirst carries, else the current Documents row).
        if (!db.Ops.Any(o => o.DocumentId == documentId) && db.SyncDocState.Find(documentId) is null)
        {
            // The base is captured before the new ops are added; if the Documents row is absent
            // the version falls back to 0 and the timestamp to now.
            var doc = db.Documents.Find(documentId);
            if (doc is not null && db.Entry(doc).State == EntityState.Added) doc = null;
            db.SyncDocState.Add(new DocumentSyncStateEntry
            {
                DocumentId = documentId,
                BaseJson = baseJsonIfFirst ?? doc?.PayloadJson, // null BaseJson = genuinely new, not in parent
                BaseServerVersion = doc?.Version ?? 0,
                BaseServerUpdatedUtc = doc?.UpdatedUtc ?? DateTime.UtcNow,
                FirstPendingOpUtc = DateTime.UtcNow
            });
        }
        // Document id and type are stamped onto every op here, overwriting whatever the caller
        // set, so one batch always belongs to one document.
        foreach (var op in ops) { op.DocumentId = documentId; op.DocumentType = documentType; db.Ops.Add(op); }
    }

    public IReadOnlyList<OpRecord> ForDocument(Guid documentId)
    {
        using var db = _factory.CreateDbContext();
        // Ordering by OpId is the replay order; ops must be applied in the sequence they were
        // appended.
        return db.Ops.Where(o => o.DocumentId == documentId).OrderBy(o => o.OpId).ToList();
    }

    public IReadOnlyList<Guid> DocumentsWithOps()
    {
        using var db = _factory.CreateDbContext();
        return db.Ops.Select(o => o.DocumentId).Distinct().ToList();
    }

    /// <summary>
    /// Removes ops up to and including throughOpId; for example, with ops 5, 6 and 9 and
    /// throughOpId 6, only op 9 remains.
    /// </summary>
    public void Clear(Guid documentId, long throughOpId)
    {
        using var db = _factory.CreateDbContext();
        db.Ops.RemoveRange(db.Ops.Where(o => o.DocumentId == documentId && o.OpId <= throughOpId));
        db.SaveChanges();
        // The base snapshot is dropped only once no ops remain, so later ops still replay against
        // the base they were recorded on.
        if (!db.Ops.Any(o => o.DocumentId == documentId))
        {
            var st = db.SyncDocState.Find(documentId);
            if (st is not null) { db.SyncDocState.Remove(st); db.SaveChanges(); }
        }
    }

    public DocumentSyncStateEntry? GetState(Guid documentId)
    {
        using var db = _factory.CreateDbContext();
        // Read without tracking, so changing the returned entry does not persist; use UpsertState
        // to write it.
        return db.SyncDocState.AsNoTracking().SingleOrDefault(s => s.DocumentId == documentId);
    }

    public void UpsertState(DocumentSyncStateEntry state)
    {
        using var db = _factory.CreateDbContext();
        var existing = db.SyncDocState.Find(state.DocumentId);
        // Copies the incoming values onto the tracked row rather than attaching a second instance
        // with the same key, which EF would reject.
        if (existing is not null) db.Entry(existing).CurrentValues.SetValues(state); // EF‑native: set real‑column values, not a new snapshot entity
        else db.SyncDocState.Add(state);
        db.SaveChanges();
    }
}
