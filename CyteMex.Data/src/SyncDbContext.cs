using Microsoft.EntityFrameworkCore;

namespace CyteMex.Data;

/// <summary>Sync tables: server documents (push order / merge bases, per-doc version), a per-document
/// pending marker (<c>Outbox</c> — presence ⇔ unsynced local changes; rows delete on successful push), the
/// conflict log (reporting aid, not blocking state), and the puller's checkpoint.
/// No parent-child structure at this level — everything is a flat per-document snapshot (payload
/// Json + version); that shape is what makes ordered push-replay tractable.</summary>
public class SyncDbContext : DbContext
{
    /// <summary>
    /// Options come from the caller, so the provider and connection string are chosen outside this
    /// class.
    /// </summary>
    public SyncDbContext(DbContextOptions<SyncDbContext> options) : base(options) { }

    public DbSet<Soltelix.Core.Sync.SyncDocument> Documents => Set<Soltelix.Core.Sync.SyncDocument>();
    public DbSet<OutboxEntry> Outbox => Set<OutboxEntry>();
    public DbSet<ConflictLogEntry> Conflicts => Set<ConflictLogEntry>();
    public DbSet<SyncStateEntry> SyncState => Set<SyncStateEntry>();
    // The op-log tables (named explicitly);
    // the engine takes these through IOpLog.
    public DbSet<CyteMex.Data.Merge.OpRecord> Ops => Set<CyteMex.Data.Merge.OpRecord>();
    /// <summary>
    /// Keyed by document id, so each document holds at most one base snapshot.
    /// </summary>
    public DbSet<CyteMex.Data.Merge.DocumentSyncStateEntry> SyncDocState => Set<CyteMex.Data.Merge.DocumentSyncStateEntry>();
    // One recording-resume checkpoint per document, as a real queryable table.
    public DbSet<RecordingCheckpointEntry> RecordingCheckpoints => Set<RecordingCheckpointEntry>();

    /// <summary>
    /// Every key is set explicitly; Outbox, SyncDocState and RecordingCheckpoints all key on
    /// DocumentId, so each of them keeps one row per document.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Soltelix.Core.Sync.SyncDocument>().HasKey(d => d.Id);
        b.Entity<OutboxEntry>().HasKey(o => o.DocumentId);
        b.Entity<ConflictLogEntry>().HasKey(c => c.Id);
        b.Entity<SyncStateEntry>().HasKey(s => s.Id);
        // OpId is the key and also the replay order that the op log sorts on.
        b.Entity<CyteMex.Data.Merge.OpRecord>().ToTable("Ops").HasKey(o => o.OpId);
        b.Entity<CyteMex.Data.Merge.DocumentSyncStateEntry>().ToTable("SyncDocState").HasKey(s => s.DocumentId);
        b.Entity<RecordingCheckpointEntry>().ToTable("RecordingCheckpoints").HasKey(c => c.DocumentId);
    }
}
