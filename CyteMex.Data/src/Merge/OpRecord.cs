namespace CyteMex.Data.Merge;

/// <summary>One queued field operation of a document edit (table <c>Ops</c>). Set ops carry the new
/// value in <see cref="PayloadJson"/> and the value the tablet saw before the edit in
/// <see cref="SeenJson"/>; Add ops carry the added item, Remove ops the removed item as seen.</summary>
public class OpRecord
{
    public long OpId { get; set; }
    public Guid BatchId { get; set; }
    public Guid DocumentId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public string OpKind { get; set; } = string.Empty;
    /// <summary>Op format version; OpEngine holds ops newer than 1.</summary>
    public int OpVersion { get; set; } = 1;
    /// <summary>Document schema version; OpEngine holds ops newer than 1.</summary>
    public int SchemaVersion { get; set; } = 1;
    public Guid? TargetId { get; set; }
    public Guid? ParentTargetId { get; set; }
    public string? PayloadJson { get; set; }
    public string? SeenJson { get; set; }
    public Guid? CreatedEntityId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>Per-document merge base and parked remote copy (table <c>SyncDocState</c>).</summary>
public class DocumentSyncStateEntry
{
    public Guid DocumentId { get; set; }
    /// <summary>The server payload the queued ops were made against; null for a document new here.</summary>
    public string? BaseJson { get; set; }
    public long BaseServerVersion { get; set; }
    public DateTime BaseServerUpdatedUtc { get; set; }
    public string? PendingRemoteJson { get; set; }
    public long? PendingRemoteVersion { get; set; }
    public DateTime? PendingRemoteUpdatedUtc { get; set; }
    public string? PendingRemoteDeviceId { get; set; }
    public bool PendingRemoteDeleted { get; set; }
    /// <summary>The user accepted the merge of the ops up to this id.</summary>
    public long? ApprovedThroughOpId { get; set; }
    public DateTime FirstPendingOpUtc { get; set; }
}
