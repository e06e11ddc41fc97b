/*
 * Stores sync documents, their operation log, conflict notes and a sync token through an EF Core
 * context. Every public method opens its own short-lived context from the factory, so no tracked
 * entities are shared between calls. Local saves record a payload diff in the op log next to the
 * document. A document counts as dirty when its Version is 0 and it has logged ops. Server
 * acknowledgements and remote pulls overwrite local rows and note dropped changes in the Conflicts
 * table.
 */
using Microsoft.EntityFrameworkCore;
using Soltelix.Core.Sync;
using CyteMex.Data.Merge;

namespace CyteMex.Data;

public sealed class SqliteLocalStore : ILocalStore
{
    private readonly IDbContextFactory<SyncDbContext> _factory;
    private readonly IOpLog _opLog;
    /// <summary>
    /// When no op log is given, a SqliteOpLog is built over the same factory.
    /// </summary>
    public SqliteLocalStore(IDbContextFactory<SyncDbContext> factory, IOpLog? opLog = null)
        => (_factory, _opLog) = (factory, opLog ?? new SqliteOpLog(factory));
    public async Task SaveLocal(SyncDocument document)
    {
        await using var db = await _factory.CreateDbContextAsync();
        // This sets the timestamp on the caller's object before it is copied or added, so the
        // stored row and the caller share the save time.
        document.UpdatedUtc = DateTime.UtcNow;
        var prior = await db.Documents.FindAsync(document.Id);
        // The old payload is captured here because SetValues on the tracked prior row replaces
        // PayloadJson with the new one.
        var priorJson = prior?.PayloadJson;
        if (prior is null) db.Documents.Add(document);
        else db.Entry(prior).CurrentValues.SetValues(document);
        // The context is passed so the op can be saved by the same SaveChangesAsync as the
        // document.
        _opLog.Append(db, document.Id, document.Type, OpEngine.Diff(document.Type, priorJson, document.PayloadJson), priorJson);
        await db.SaveChangesAsync();
    }
    public async Task<IReadOnlyList<SyncDocument>> GetAll()
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Documents.Where(d => !d.Deleted).OrderByDescending(d => d.UpdatedUtc).ToListAsync();
    }
    public async Task<IReadOnlyList<SyncDocument>> GetDirty()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Version 0 marks a document the server has not acknowledged. Only those with at least one
        // logged op are returned.
        return await db.Documents.Where(d => d.Version == 0 && db.Ops.Any(o => o.DocumentId == d.Id)).ToListAsync();
    }

    public async Task<SyncDocument?> Get(Guid id)
    {
        await using var db = await _factory.CreateDbContextAsync();
        return await db.Documents.FindAsync(id);
    }

    public async Task ApplyMerged(SyncDocument doc)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var existing = await db.Documents.FindAsync(doc.Id);
        if (existing is null) db.Documents.Add(doc);
        else db.Entry(existing).CurrentValues.SetValues(doc);
        await db.SaveChangesAsync();
    }

    public async Task<int> EnqueueAll()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // This selects unacknowledged documents with no ops yet and gives each one a
        // whole-document Replace op. The returned count is the number of ops added.
        var dirty = await db.Documents.Where(d => d.Version == 0 && !db.Ops.Any(o => o.DocumentId == d.Id))
            .Select(d => new { d.Id, d.Type }).ToListAsync();
        foreach (var d in dirty)
            _opLog.Append(d.Id, d.Type, [OpEngine.Replace()], null);
        return dirty.Count;
    }
    public async Task ApplyServerAck(IReadOnlyList<SyncDocument> accepted)
    {
        await using var db = await _factory.CreateDbContextAsync();
        foreach (var ack in accepted)
        {
            var d = await db.Documents.FindAsync(ack.Id);
            if (d is null) continue;
            // A differing UpdatedUtc or DeviceId means the local row no longer matches what the
            // server accepted. The server copy then replaces it and the local change is logged as
            // dropped.
            if (d.UpdatedUtc != ack.UpdatedUtc || d.DeviceId != ack.DeviceId)
            {
                db.Conflicts.Add(new ConflictLogEntry
                {
                    DocumentId = ack.Id, Utc = DateTime.UtcNow,
                    Detail = $"Kept {ack.Type} {ack.Id} (v{ack.Version}) from {ack.DeviceId}; " +
                             $"local change dropped."
                });
                db.Entry(d).CurrentValues.SetValues(ack);
            }
            // The version is taken in both cases. For example, local v0 acknowledged as v5 becomes
            // v5 and so leaves GetDirty.
            d.Version = ack.Version;
        }
        await db.SaveChangesAsync();
    }
    public async Task ApplyRemote(IReadOnlyList<SyncDocument> remote)
    {
        await using var db = await _factory.CreateDbContextAsync();
        foreach (var incoming in remote)
        {
            var local = await db.Documents.FindAsync(incoming.Id);
            if (local is null) { db.Documents.Add(incoming); continue; }
            // The resolver gets a detached copy because SetValues on the next line overwrites the
            // tracked local row, and Loser may be that local side.
            var res = ConflictResolver.Resolve(Clone(local), incoming);
            db.Entry(local).CurrentValues.SetValues(res.Winner);
            // A conflict is logged only when local ops exist for the document.
            if (res.HadConflict &&
                await db.Ops.AnyAsync(o => o.DocumentId == incoming.Id))
            {
                db.Conflicts.Add(new ConflictLogEntry
                {
                    DocumentId = incoming.Id, Utc = DateTime.UtcNow,
                    Detail = $"Kept {res.Winner.Type} {res.Winner.Id} (v{res.Winner.Version}), dropped v{res.Loser.Version}."
                });
            }
        }
        await db.SaveChangesAsync();
    }
    public async Task<long> GetSyncToken()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Sync state is a single row with key 1. Before the first SetSyncToken, the token reads as
        // 0.
        var e = await db.SyncState.FindAsync(1);
        return e?.Token ?? 0L;
    }
    public async Task SetSyncToken(long token)
    {
        await using var db = await _factory.CreateDbContextAsync();
        var e = await db.SyncState.FindAsync(1);
        if (e is null) db.SyncState.Add(new SyncStateEntry { Id = 1, Token = token });
        else e.Token = token;
        await db.SaveChangesAsync();
    }
    public async Task<IReadOnlyList<string>> GetConflictLog()
    {
        await using var db = await _factory.CreateDbContextAsync();
        // Conflict notes are returned newest first, as their Detail text only.
        return await db.Conflicts.OrderByDescending(c => c.Utc).Select(c => c.Detail).ToListAsync();
    }
    /// <summary>
    /// Copies the fields listed here into a new object that no context tracks.
    /// </summary>
    private static SyncDocument Clone(SyncDocument d) => new()
    {
        Id = d.Id, Type = d.Type, PayloadJson = d.PayloadJson, DeviceId = d.DeviceId,
        CreatedUtc = d.CreatedUtc, UpdatedUtc = d.UpdatedUtc, Version = d.Version, Deleted = d.Deleted,
    };
}
