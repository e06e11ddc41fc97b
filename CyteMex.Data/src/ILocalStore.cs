using Soltelix.Core.Sync;

namespace CyteMex.Data;

/// <summary>Local document store: mirrors the server's SyncDocument set on the tablet.</summary>
public interface ILocalStore
{
    /// <summary>
    /// Saving locally is separate from syncing; a document reaches the server only once it is dirty
    /// and picked up by a sync pass.
    /// </summary>
    Task SaveLocal(SyncDocument document);
    Task<IReadOnlyList<SyncDocument>> GetAll();
    Task<IReadOnlyList<SyncDocument>> GetDirty();
    Task<SyncDocument?> Get(Guid id);
    /// <summary>
    /// Writes the result of replaying queued ops onto the server copy back into the local store.
    /// </summary>
    Task ApplyMerged(SyncDocument doc);
    /// <summary>Mark every non-deleted document dirty so it becomes a sync candidate.
    /// Returns the number marked.</summary>
    Task<int> EnqueueAll();
    /// <summary>Apply the server's ack after pushing documents.</summary>
    Task ApplyServerAck(IReadOnlyList<SyncDocument> accepted);
    /// <summary>Apply documents pulled from the server.</summary>
    Task ApplyRemote(IReadOnlyList<SyncDocument> remote);
    /// <summary>The delta-sync token; 0 when never synced.</summary>
    Task<long> GetSyncToken();
    /// <summary>
    /// Store the token only after the pulled documents have been applied, so a failed apply leaves
    /// the old token and the next pull repeats them.
    /// </summary>
    Task SetSyncToken(long token);
    /// <summary>Summaries of recent conflicts this tablet resolved.</summary>
    Task<IReadOnlyList<string>> GetConflictLog();
}
