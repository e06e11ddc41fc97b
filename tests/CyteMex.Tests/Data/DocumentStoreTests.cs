/*
 * Tests SqliteDocumentStore on a temporary sync database: saving, listing by type, soft delete and
 * restore, each write queued in the op log. Also covers the startup step that turns an old outbox
 * row into a queued replace op.
 */
using CyteMex.Data;
using Soltelix.Core.Sync;

namespace CyteMex.Tests.Data;

public class DocumentStoreTests
{
    [Fact]
    public void Store_saves_lists_soft_deletes_and_restores_a_document()
    {
        // TempSyncDb supplies the context factory and op log, and it is disposed at the end of the
        // test.
        using var db = new TempSyncDb();
        var store = new SqliteDocumentStore(db.Factory, db.OpLog);
        var doc = new SyncDocument { Id = Guid.NewGuid(), Type = "Note", PayloadJson = """{"Name":"A"}""" };

        store.Save(doc);
        Assert.Equal("""{"Name":"A"}""", Assert.Single(store.GetByType("Note")).PayloadJson);

        // A soft-deleted document drops out of Get and GetByType but is listed by GetDeletedByType
        // until it is restored.
        store.SoftDelete(doc.Id);
        Assert.Empty(store.GetByType("Note"));
        Assert.Null(store.Get(doc.Id));
        Assert.Single(store.GetDeletedByType("Note"));

        store.Restore(doc.Id);
        Assert.Equal(doc.Id, store.Get(doc.Id)!.Id);
        Assert.Empty(store.GetDeletedByType("Note"));
        // Each of the three writes is queued for sync.
        Assert.Equal(3, db.OpLog.ForDocument(doc.Id).Count);
    }

    [Fact]
    public void Startup_turns_a_legacy_outbox_row_into_a_queued_replace()
    {
        var id = Guid.NewGuid();
        // The callback seeds the database before the startup step runs, so the legacy row is there
        // to be converted.
        using var db = new TempSyncDb(ctx =>
        {
            ctx.Documents.Add(new SyncDocument { Id = id, Type = "Note", PayloadJson = "{}", Version = 4 });
            ctx.Outbox.Add(new OutboxEntry { DocumentId = id, EnqueuedUtc = DateTime.UtcNow });
        });

        Assert.Equal("ReplaceDocument", Assert.Single(db.OpLog.ForDocument(id)).OpKind);
        // The replace takes its base server version from the document's Version of 4.
        Assert.Equal(4, db.OpLog.GetState(id)!.BaseServerVersion);
        using var ctx = db.Factory.CreateDbContext();
        // The converted outbox row is removed.
        Assert.Empty(ctx.Outbox);
    }
}
