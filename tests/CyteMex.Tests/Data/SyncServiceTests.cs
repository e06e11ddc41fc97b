/*
 * Runs SyncService with a SQLite local store and op log against two test classes. Server is an
 * in-memory ISyncApiClient, and Asked is an ISyncInteraction that answers every merge prompt with
 * one fixed decision. A sync pushes local changes, pulls documents newer than a server token, and
 * asks about documents changed on both sides. The op log holds local edits until they are merged
 * or pushed. The tests cover accepting and deferring such a merge, a delete made after a push
 * while that push comes back in the pull, and an edit made during a push.
 */
using CyteMex.Data;
using CyteMex.Sync;
using Soltelix.Core.Sync;
using Soltelix.Core.Z2;

namespace CyteMex.Tests.Data;

public class SyncServiceTests
{
    /// <summary>The server side: keeps documents, numbers each accepted write, echoes it back.</summary>
    private sealed class Server : ISyncApiClient
    {
        /// <summary>
        /// Keyed by document id; a later Put replaces the stored document.
        /// </summary>
        public readonly Dictionary<Guid, SyncDocument> Docs = new();
        /// <summary>
        /// Runs after the pushed documents are stored and before the response is built; the test
        /// sets it to make an edit while a push is in flight.
        /// </summary>
        public Action? DuringPush;
        /// <summary>
        /// The server token rises by one for each stored write and becomes that document's Version.
        /// </summary>
        private long _token;

        /// <summary>
        /// Each Put takes the next number, so Version orders writes: the first Put gets 1, the next
        /// gets 2.
        /// </summary>
        public void Put(SyncDocument d) { d.Version = ++_token; Docs[d.Id] = d; }

        /// <summary>
        /// Returns copies, so the client cannot change the stored documents; since = 0 returns all
        /// of them.
        /// </summary>
        public Task<SyncPullResponse> Pull(long since) => Task.FromResult(new SyncPullResponse
        {
            ServerToken = _token,
            Changes = Docs.Values.Where(d => d.Version > since).Select(Copy).ToList(),
        });

        public Task<SyncPushResponse> Push(SyncPushRequest req)
        {
            // Each pushed document is stored as a copy with a new Version, so the echo differs
            // from what was sent.
            foreach (var d in req.Changes) Put(Copy(d));
            DuringPush?.Invoke();
            // Accepted echoes the stored documents with their new Versions, and ServerToken
            // already counts this push.
            return Task.FromResult(new SyncPushResponse
            {
                ServerToken = _token,
                Accepted = req.Changes.Select(d => Copy(Docs[d.Id])).ToList(),
            });
        }
    }

    private sealed class Asked(MergeDecision decision) : ISyncInteraction
    {
        /// <summary>
        /// Every candidate the service prompts about is recorded for the assertions.
        /// </summary>
        public readonly List<MergeCandidate> Candidates = new();

        public Task<IReadOnlyDictionary<Guid, MergeDecision>> PromptMerges(IReadOnlyList<MergeCandidate> candidates)
        {
            Candidates.AddRange(candidates);
            // Every candidate gets the decision given to the constructor.
            return Task.FromResult<IReadOnlyDictionary<Guid, MergeDecision>>(
                candidates.ToDictionary(c => c.DocumentId, _ => decision));
        }
    }

    /// <summary>
    /// Copies every field the tests use, so the client and the server never share an object.
    /// </summary>
    private static SyncDocument Copy(SyncDocument d) => new()
    {
        Id = d.Id, Type = d.Type, PayloadJson = d.PayloadJson, DeviceId = d.DeviceId,
        CreatedUtc = d.CreatedUtc, UpdatedUtc = d.UpdatedUtc, Version = d.Version, Deleted = d.Deleted,
    };

    /// <summary>
    /// Builds a new, unversioned document from an analysis, stamped with a device name.
    /// </summary>
    private static SyncDocument Z2Doc(Z2Analysis a, string device) => new()
    {
        Id = a.Id, Type = "Z2Analysis", PayloadJson = SyncJson.Serialize(a), DeviceId = device,
        CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
    };

    private static Z2Analysis Read(SyncDocument d) => SyncJson.Deserialize<Z2Analysis>(d.PayloadJson)!;

    /// <summary>
    /// Runs once accepting the merge and once deferring it.
    /// </summary>
    [Theory]
    [InlineData(MergeDecision.Accept)]
    [InlineData(MergeDecision.Defer)]
    public async Task Sync_pushes_dirty_applies_pulled_and_asks_about_a_document_changed_on_both_sides(MergeDecision decision)
    {
        using var db = new TempSyncDb();
        var store = new SqliteLocalStore(db.Factory, db.OpLog);
        var server = new Server();
        var asked = new Asked(decision);
        // "tablet" is this device; the documents from "pc" come from elsewhere.
        var sync = new SyncService(store, server, "tablet", db.OpLog, asked);

        // Shared: synced to the tablet, then edited on both sides.
        var shared = new Z2Analysis { Id = Guid.NewGuid(), Name = "Shared" };
        // Version 1 on the server; the first sync brings it down.
        server.Put(Z2Doc(shared, "pc"));
        await sync.SyncAsync();
        var mine = Read((await store.Get(shared.Id))!);
        mine.Name = "Shared, renamed here";
        // SaveLocal logs the rename as a local op.
        await store.SaveLocal(Z2Doc(mine, "tablet"));
        var theirs = new Z2Analysis { Id = shared.Id, Name = "Shared", Header = { Worker = "Ana" } };
        // Version 2 on the server, with a new worker: the document is now changed on both sides.
        server.Put(Z2Doc(theirs, "pc"));

        var dirty = Z2Doc(new Z2Analysis { Id = Guid.NewGuid(), Name = "Made here" }, "tablet");
        await store.SaveLocal(dirty);
        var pulled = Z2Doc(new Z2Analysis { Id = Guid.NewGuid(), Name = "Made there" }, "pc");
        server.Put(pulled);

        // One sync pushes the new local document, pulls the new server one, and prompts about the
        // shared one.
        var report = await sync.SyncAsync();

        Assert.Equal("Made here", Read(server.Docs[dirty.Id]).Name);
        Assert.Equal("Made there", Read((await store.Get(pulled.Id))!).Name);
        Assert.Contains(pulled.Id, report.ChangedDocumentIds);
        // Only the shared document is asked about; one-sided changes go through without a prompt.
        Assert.Equal(shared.Id, Assert.Single(asked.Candidates).DocumentId);
        if (decision == MergeDecision.Accept)
        {
            var merged = Read(server.Docs[shared.Id]);
            // Accepting replays the local rename onto the server's copy and pushes it, keeping the
            // server's worker.
            Assert.Equal(("Shared, renamed here", "Ana"), (merged.Name, merged.Header.Worker));
            Assert.Equal(merged.Name, Read((await store.Get(shared.Id))!).Name);
            Assert.Equal(1, Assert.Single(report.Merges).Applied);
            // Nothing stays queued after an accepted merge.
            Assert.Empty(db.OpLog.DocumentsWithOps());
        }
        else
        {
            // Deferring leaves the server copy as it was and keeps the local ops queued for a
            // later sync.
            Assert.Equal(1, report.Deferred);
            Assert.Equal("Ana", Read(server.Docs[shared.Id]).Header.Worker);
            Assert.Equal(new[] { shared.Id }, db.OpLog.DocumentsWithOps());
        }
    }

    [Fact]
    public async Task A_document_deleted_here_after_its_push_is_pushed_as_deleted_without_asking()
    {
        using var db = new TempSyncDb();
        var store = new SqliteLocalStore(db.Factory, db.OpLog);
        var docs = new SqliteDocumentStore(db.Factory, db.OpLog);
        var server = new Server();
        var asked = new Asked(MergeDecision.Defer);
        var sync = new SyncService(store, server, "tablet", db.OpLog, asked);
        var doc = Z2Doc(new Z2Analysis { Id = Guid.NewGuid(), Name = "Made here" }, "tablet");
        // Saved through the document store, which logs the creation for the first sync to push.
        docs.Save(doc);
        await sync.SyncAsync();

        // The next pull brings our own push back, while the document is deleted here.
        docs.SoftDelete(doc.Id);
        // The return of our own push is not treated as a change on both sides, so there is no
        // prompt and the delete is pushed.
        await sync.SyncAsync();

        Assert.Empty(asked.Candidates);
        Assert.True(server.Docs[doc.Id].Deleted);
        Assert.Empty(db.OpLog.DocumentsWithOps());
    }

    [Fact]
    public async Task An_edit_made_while_the_push_is_in_flight_stays_here_and_goes_with_the_next_sync()
    {
        using var db = new TempSyncDb();
        var docs = new SqliteDocumentStore(db.Factory, db.OpLog);
        var server = new Server();
        var sync = new SyncService(new SqliteLocalStore(db.Factory, db.OpLog), server, "tablet", db.OpLog, new Asked(MergeDecision.Defer));
        var a = new Z2Analysis { Id = Guid.NewGuid(), Name = "First" };
        docs.Save(Z2Doc(a, "tablet"));
        a.Name = "Second";
        // The hook clears itself first so it runs only on the first push, then saves Second
        // locally while that push of First is in flight.
        server.DuringPush = () => { server.DuringPush = null; docs.Save(Z2Doc(a, "tablet")); };

        await sync.SyncAsync();
        // The server's accepted echo of First does not overwrite the newer local Second.
        Assert.Equal("Second", Read(docs.Get(a.Id)!).Name);
        // The second sync pushes Second, which the first push did not carry.
        await sync.SyncAsync();

        Assert.Equal("Second", Read(server.Docs[a.Id]).Name);
        // After that push no ops remain.
        Assert.Empty(db.OpLog.DocumentsWithOps());
    }
}
