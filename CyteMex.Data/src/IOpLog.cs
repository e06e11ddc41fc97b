using CyteMex.Data.Merge;

namespace CyteMex.Data;

/// <summary>The tablet's pending-operation queue: field ops per document, with per-document
/// base tracking (<see cref="DocumentSyncStateEntry"/>).</summary>
public interface IOpLog
{
    /// <summary>Append a document save's diff. <paramref name="baseJsonIfFirst"/> is the
    /// pre-edit local snapshot for a document that is not tracked yet.</summary>
    void Append(Guid documentId, string documentType, IReadOnlyList<OpRecord> ops, string? baseJsonIfFirst = null);
    /// <summary>Transactional variant: writes through the caller's context.</summary>
    void Append(SyncDbContext db, Guid documentId, string documentType, IReadOnlyList<OpRecord> ops, string? baseJsonIfFirst = null);
    /// <summary>
    /// Ops for one document, expected in ascending OpId order, which is the order Replay applies
    /// them.
    /// </summary>
    IReadOnlyList<OpRecord> ForDocument(Guid documentId);
    /// <summary>
    /// Only documents with at least one queued op appear; an acked document drops out once Clear
    /// removes its last op.
    /// </summary>
    IReadOnlyList<Guid> DocumentsWithOps();
    /// <summary>After an ack, drop the pushed ops (OpId &lt;= throughOpId).</summary>
    void Clear(Guid documentId, long throughOpId);
    /// <summary>
    /// Null means the document is not tracked yet, so the next Append should pass the pre-edit
    /// snapshot as its base.
    /// </summary>
    DocumentSyncStateEntry? GetState(Guid documentId);
    /// <summary>
    /// Inserts or replaces the single base-tracking entry for a document.
    /// </summary>
    void UpsertState(DocumentSyncStateEntry state);
}
