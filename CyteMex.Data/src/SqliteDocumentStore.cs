using Microsoft.EntityFrameworkCore;
using Soltelix.Core.Sync;

namespace CyteMex.Data;

/// <summary>Entry in the sync outbox (document enqueued for push).</summary>
public class OutboxEntry
{
    public Guid DocumentId { get; set; }
    public DateTime EnqueuedUtc { get; set; }
}

/// <summary>An entry in the conflict log.</summary>
public class ConflictLogEntry
{
    public int Id { get; set; }
    public Guid DocumentId { get; set; }
    public DateTime Utc { get; set; }
    public string Detail { get; set; } = string.Empty;
}

/// <summary>Key/value for sync state (last applied token).</summary>
public class SyncStateEntry
{
    public int Id { get; set; }
    public long Token { get; set; }
}

/// <summary>Live-recording checkpoint — the common envelope of a RecordingDocument
/// shard (JSON: chunk manifest, ranges, markers) for event continuation after a crash.</summary>
public class RecordingCheckpointEntry
{
    public Guid DocumentId { get; set; }
    public string StateJson { get; set; } = string.Empty;
    public DateTime SavedUtc { get; set; }
}

/// <summary>
/// Store of synced documents. Implementation: local SQLite.
/// </summary>
public interface IDocumentStore
{
    IReadOnlyList<SyncDocument> GetByType(string type);
    SyncDocument? Get(Guid id);
    void Save(SyncDocument doc);
    void SoftDelete(Guid id);
    IReadOnlyList<SyncDocument> GetDeletedByType(string type);
    void Restore(Guid id);

    /// <summary>
    /// Compare-and-set save (used by the merge engine): writes <paramref name="doc"/>
    /// only if the row in store still holds the same Updated/Version/Device we saw as
    /// <paramref name="known"/>. Execution race-free (execute-update with a where
    /// clause) — otherwise a sync event arriving between merge and save would be lost.
    /// <paramref name="ops"/> are the step log of our change. Returns false on version conflict.
    /// </summary>
    bool TrySave(SyncDocument doc, SyncDocument known, IReadOnlyList<Merge.OpRecord>? ops = null) => false;
}

/// <summary>
/// Migration of the legacy outbox → per-document state. Every outbox entry without logged steps
/// gets a synthetic op log (a Replace with the current content) with base = the current server version —
/// existing behavior preserved, no mass conflict on upgrade.
/// </summary>
public static class LegacyOutboxMigration
{
    public static int Run(IDbContextFactory<SyncDbContext> factory, IOpLog opLog)
    {
        using var context = factory.CreateDbContext();
        // The ids are materialized first, so outbox rows can be removed inside the loop.
        var entries = context.Outbox.Select(o => o.DocumentId).ToList();
        int migrated = 0;
        foreach (var id in entries)
        {
            // A document that already has logged steps keeps them, and only its outbox entry is
            // dropped.
            if (!context.Ops.Any(o => o.DocumentId == id))
            {
                // May be null. Then the base version is 0, the timestamps are now, and the type is
                // empty.
                var doc = context.Documents.Find(id);
                // An existing sync state is never overwritten.
                if (opLog.GetState(id) is null)
                    opLog.UpsertState(new Merge.DocumentSyncStateEntry
                    {
                        DocumentId = id, BaseJson = null,
                        BaseServerVersion = doc?.Version ?? 0,
                        BaseServerUpdatedUtc = doc?.UpdatedUtc ?? DateTime.UtcNow,
                        FirstPendingOpUtc = DateTime.UtcNow,
                    });
                // Replace → complete content.
                opLog.Append(id, doc?.Type ?? string.Empty, [Merge.OpEngine.Replace()], null);
                migrated++;
            }
            context.Outbox.Remove(context.Outbox.Find(id)!);
        }
        // Outbox removals are written in one SaveChanges at the end. An exception earlier in the
        // loop leaves every outbox entry in place.
        context.SaveChanges();
        // Counts only the documents given a synthetic log, not every outbox entry removed.
        return migrated;
    }
}

/// <summary>
/// Schema upgrade of an existing database file. <see cref="SyncDbContext"/>.Database.EnsureCreated()
/// does NOT add columns of a newly added model to a table that already exists — the UI would then
/// throw errors (e.g. missing ArchiveRef column on an uploaded batch). This method detects a
/// missing column by the entity model and adds it with ALTER TABLE; it does not modify existing ones.
/// </summary>
public static class SchemaUpgrader
{
    /// <summary>
    /// Adds tables introduced as new classes (SqliteOpLog) to an existing database — EnsureCreated
    /// does not touch a database that already exists. CREATE TABLE IF NOT EXISTS mirrors the EF model.
    /// </summary>
    public static void EnsureAuxiliaryTables(IDbContextFactory<SyncDbContext> factory)
    {
        using var context = factory.CreateDbContext();
        context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "Ops" (
                "OpId" INTEGER NOT NULL CONSTRAINT "PK_Ops" PRIMARY KEY AUTOINCREMENT,
                "BatchId" TEXT NOT NULL, "DocumentId" TEXT NOT NULL, "DocumentType" TEXT NOT NULL,
                "OpKind" TEXT NOT NULL, "OpVersion" INTEGER NOT NULL, "SchemaVersion" INTEGER NOT NULL,
                "TargetId" TEXT NULL, "ParentTargetId" TEXT NULL, "PayloadJson" TEXT NULL,
                "SeenJson" TEXT NULL, "CreatedEntityId" TEXT NULL, "CreatedUtc" TEXT NOT NULL);
            """);
        context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "SyncDocState" (
                "DocumentId" TEXT NOT NULL CONSTRAINT "PK_SyncDocState" PRIMARY KEY,
                "BaseJson" TEXT NULL, "BaseServerVersion" INTEGER NOT NULL,
                "BaseServerUpdatedUtc" TEXT NOT NULL, "PendingRemoteJson" TEXT NULL,
                "PendingRemoteVersion" INTEGER NULL, "PendingRemoteUpdatedUtc" TEXT NULL,
                "PendingRemoteDeviceId" TEXT NULL, "PendingRemoteDeleted" INTEGER NOT NULL DEFAULT 0, "ApprovedThroughOpId" INTEGER NULL,
                "FirstPendingOpUtc" TEXT NOT NULL);
            """);
        context.Database.ExecuteSqlRaw("""
            CREATE TABLE IF NOT EXISTS "RecordingCheckpoints" (
                "DocumentId" TEXT NOT NULL CONSTRAINT "PK_RecordingCheckpoints" PRIMARY KEY,
                "StateJson" TEXT NOT NULL, "SavedUtc" TEXT NOT NULL);
            """);
        // Runs after the raw CREATE TABLE statements, so these tables are also checked against the
        // model.
        EnsureModelColumns(context);
    }
    public static void EnsureModelColumns(DbContext db)
    {
        var conn = db.Database.GetDbConnection();
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();

        foreach (var entity in db.Model.GetEntityTypes())
        {
            var tableName = entity.GetTableName();
            if (tableName is null) continue;
            HashSet<string> existing;
            using (var cmd = conn.CreateCommand())
            {
                // This returns one row per column, with the name in field 1. A table that does not
                // exist returns no rows.
                cmd.CommandText = $"PRAGMA table_info(\"{tableName}\");";
                using var r = cmd.ExecuteReader();
                // SQLite identifiers are case-insensitive, so "Name" and "name" count as the same
                // column.
                existing = new(StringComparer.OrdinalIgnoreCase);
                while (r.Read()) existing.Add(r.GetString(1));
            }
            if (existing.Count == 0) continue;   // table does not exist — EnsureCreated creates it fresh

            var store = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(tableName, schema: null);
            foreach (var property in entity.GetProperties())
            {
                var column = property.GetColumnName(in store);
                // Null means the property is not mapped to this table.
                if (column is null || existing.Contains(column)) continue;
                var type = property.GetColumnType();
                // SQLite rejects ADD COLUMN ... NOT NULL without a default. The default is 0 when
                // the type name contains INT or REAL (INTEGER gives 0). Otherwise it is the text of
                // the CLR default for date, GUID and decimal properties, and '' for anything else.
                var clr = property.ClrType;
                var textDefault = clr == typeof(DateTime) ? "'0001-01-01 00:00:00'"
                    : clr == typeof(DateTimeOffset) ? "'0001-01-01 00:00:00+00:00'"
                    : clr == typeof(Guid) ? "'00000000-0000-0000-0000-000000000000'"
                    : clr == typeof(decimal) ? "'0.0'" : "''";
                var sql = property.IsNullable
                    ? $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{column}\" {type} NULL"
                    : $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{column}\" {type} NOT NULL DEFAULT " +
                      (type.Contains("INT", StringComparison.OrdinalIgnoreCase) || type.Contains("REAL", StringComparison.OrdinalIgnoreCase) ? "0" : textDefault);
                db.Database.ExecuteSqlRaw(sql);
            }
        }
    }
}

/// <summary>
/// Every method opens its own short-lived context, so returned documents are not tracked by any
/// live context.
/// </summary>
public sealed class SqliteDocumentStore : IDocumentStore
{
    private readonly IDbContextFactory<SyncDbContext> _factory;
    private readonly IOpLog _opLog;

    public SqliteDocumentStore(IDbContextFactory<SyncDbContext> factory, IOpLog? opLog = null)
    {
        _factory = factory;
        // Without an explicit log, a SqliteOpLog on the same factory is used.
        _opLog = opLog ?? new SqliteOpLog(factory);
    }

    public IReadOnlyList<SyncDocument> GetByType(string type)
    {
        using var context = _factory.CreateDbContext();
        // Soft-deleted rows are excluded here. GetDeletedByType returns only those rows.
        return context.Documents.Where(d => d.Type == type && !d.Deleted).ToList();
    }

    public SyncDocument? Get(Guid id)
    {
        using var context = _factory.CreateDbContext();
        // Returns null both for an unknown id and for a soft-deleted document.
        return context.Documents.FirstOrDefault(d => d.Id == id && !d.Deleted);
    }

    public void Save(SyncDocument doc)
    {
        using var context = _factory.CreateDbContext();
        // This overwrites any stamp the caller set, and it mutates the passed document.
        doc.UpdatedUtc = DateTime.UtcNow;
        // A local edit is unsent (dirty) until the server acknowledges it.
        doc.Version = 0;
        var existing = context.Documents.Find(doc.Id);
        // Captured before SetValues overwrites it; it is the diff base. It is null for a new
        // document, so the diff starts from nothing.
        var oldJson = existing?.PayloadJson;
        if (existing is null) context.Documents.Add(doc);
        else context.Entry(existing).CurrentValues.SetValues(doc);
        // The step log is written in the same transaction as the document.
        _opLog.Append(context, doc.Id, doc.Type, Merge.OpEngine.Diff(doc.Type, oldJson, doc.PayloadJson), oldJson);
        context.SaveChanges();
    }

    /// <summary>Compare-and-set: only apply (and advance Updated/Version) if the row in store still
    /// holds the same Updated/Version/Device as known — no race between merge and save (a sync
    /// event arriving in parallel). Execution race-free (Execute update with a where clause). <paramref name="ops"/> are the step log of our change.</summary>
    public bool TrySave(SyncDocument doc, SyncDocument known, IReadOnlyList<Merge.OpRecord>? ops = null)
    {
        using var context = _factory.CreateDbContext();
        using var tx = context.Database.BeginTransaction();
        doc.UpdatedUtc = DateTime.UtcNow;
        // If the clock has not moved past the known stamp (same tick, or the clock stepped back),
        // the new stamp is set one tick after it, so UpdatedUtc always strictly increases. For
        // example, known ...:00.0000005 and now ...:00.0000003 gives ...:00.0000006.
        if (doc.UpdatedUtc <= known.UpdatedUtc) doc.UpdatedUtc = known.UpdatedUtc.AddTicks(1);
        // ExecuteUpdate runs immediately inside the transaction and bypasses the change tracker.
        // The where clause also excludes deleted rows, so TrySave never inserts a row and never
        // revives a deleted one.
        var affected = context.Documents
            .Where(d => d.Id == doc.Id
                        && d.UpdatedUtc == known.UpdatedUtc && d.Version == known.Version && d.DeviceId == known.DeviceId && !d.Deleted)
            .ExecuteUpdate(s => s
                .SetProperty(d => d.Type, doc.Type).SetProperty(d => d.PayloadJson, doc.PayloadJson)
                .SetProperty(d => d.DeviceId, doc.DeviceId).SetProperty(d => d.CreatedUtc, doc.CreatedUtc)
                .SetProperty(d => d.UpdatedUtc, doc.UpdatedUtc).SetProperty(d => d.Version, doc.Version)
                .SetProperty(d => d.Deleted, doc.Deleted).SetProperty(d => d.ChangeNote, doc.ChangeNote));
        // Zero rows means the row is missing, deleted, or changed since known was read. Nothing
        // has been written, and disposing the uncommitted transaction rolls it back.
        if (affected != 1) return false;
        // With no ops supplied, the step log is diffed against the known payload. Because this
        // SaveChanges and the commit come last, the row update and its steps become visible
        // together or not at all.
        _opLog.Append(context, doc.Id, doc.Type, ops ?? Merge.OpEngine.Diff(doc.Type, known.PayloadJson, doc.PayloadJson), known.PayloadJson);
        context.SaveChanges();
        tx.Commit();
        return true;
    }

    public void SoftDelete(Guid id)
    {
        using var context = _factory.CreateDbContext();
        var existing = context.Documents.Find(id);
        // An unknown id is a silent no-op and logs nothing.
        if (existing is null) return;
        var oldJson = existing.PayloadJson;
        existing.Deleted = true;
        existing.UpdatedUtc = DateTime.UtcNow;
        existing.Version = 0;
        // The payload is unchanged, so a Replace step is logged instead of a diff.
        _opLog.Append(context, id, existing.Type, [Merge.OpEngine.Replace()], oldJson);
        context.SaveChanges();
    }

    public IReadOnlyList<SyncDocument> GetDeletedByType(string type)
    {
        using var context = _factory.CreateDbContext();
        return context.Documents.Where(d => d.Type == type && d.Deleted).ToList();
    }

    public void Restore(Guid id)
    {
        using var context = _factory.CreateDbContext();
        var existing = context.Documents.Find(id);
        // A missing or not-deleted document is a no-op, so a restore never logs a step for a live
        // document.
        if (existing is null || !existing.Deleted) return;
        var oldJson = existing.PayloadJson;
        existing.Deleted = false;
        existing.UpdatedUtc = DateTime.UtcNow;
        existing.Version = 0;
        _opLog.Append(context, id, existing.Type, [Merge.OpEngine.Replace()], oldJson);
        context.SaveChanges();
    }
}
