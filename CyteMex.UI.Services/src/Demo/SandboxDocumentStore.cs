using Microsoft.EntityFrameworkCore;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services.Demo;

/// <summary>
/// <see cref="IDocumentStore"/> backed by a demo account's own sandbox SQLite file,
/// opened lazily on first use from the session's sandbox path.
/// </summary>
public sealed class LazySandboxDocumentStore(DemoSession session) : IDocumentStore
{
    private readonly DemoSession _session = session;
    private IDocumentStore? _inner;

    /// <summary>
    /// Opened on first use. While SandboxPath is null nothing is cached, so a path set later is
    /// picked up. Once opened, later path changes are ignored.
    /// </summary>
    private IDocumentStore? Inner => _inner ??= _session.SandboxPath is { } p
        ? new SandboxDocumentStoreFactory(p).Create() : null;

    /// <summary>
    /// With no sandbox path, reads return empty or null, writes are silently dropped, and TrySave
    /// reports false.
    /// </summary>
    public IReadOnlyList<SyncDocument> GetByType(string type) => Inner?.GetByType(type) ?? [];
    public SyncDocument? Get(Guid id) => Inner?.Get(id);
    public void Save(SyncDocument doc) => Inner?.Save(doc);
    public bool TrySave(SyncDocument doc, SyncDocument known, IReadOnlyList<CyteMex.Data.Merge.OpRecord>? ops = null)
        => Inner?.TrySave(doc, known, ops) ?? false;
    public void SoftDelete(Guid id) => Inner?.SoftDelete(id);
    public IReadOnlyList<SyncDocument> GetDeletedByType(string type) => Inner?.GetDeletedByType(type) ?? [];
    public void Restore(Guid id) => Inner?.Restore(id);
}

/// <summary>
/// Creates and upgrades a per-account sandbox store and hands callers a
/// <see cref="IDocumentStore"/>.
/// </summary>
public sealed partial class SandboxDocumentStoreFactory(string path)
{
    private readonly string _path = path;

    /// <summary>
    /// Ensures the sandbox database exists and is up to date, then opens a document store on it.
    /// </summary>
    public IDocumentStore Create()
    {
        // Runs on every Create, so stores opened on older sandbox files gain tables added since
        // they were made.
        EnsureCreated(_path);
        return new SqliteDocumentStore(new PathFactory(_path));
    }

    /// <summary>Ensures the DB exists before
    /// <see cref="SqliteDocumentStore"/> tries to open it.</summary>
    public static void EnsureCreated(string path)
    {
        var factory = new PathFactory(path);
        using var db = factory.CreateDbContext();
        db.Database.EnsureCreated();
        // DbContext.Database.EnsureCreated() creates tables from the CURRENT model
        // when the file is new — BUT it is a no-op for a database that already
        // exists, so a table added to SyncDbContext after a sandbox was first
        // created would be missing. Run the idempotent table creation as well:
        // CREATE TABLE IF NOT EXISTS for every entity — no migration history
        // needed, never destructive.
        SchemaUpgrader.EnsureAuxiliaryTables(factory);
    }
}
