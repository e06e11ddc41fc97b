using Soltelix.Core.Auth;
using Soltelix.Core.Sync;
using CyteMex.Data;
using CyteMex.Data.Merge;

namespace CyteMex.UI.Services;

/// <summary>
/// IDocumentStore whose backing <see cref="SqliteDocumentStore"/> is rebuilt every time the signed-in user changes,
/// so a switch lands in that user's own database. With no one signed in the
/// reads are empty and the writes are dropped (nothing to persist against).
/// </summary>
/// <param name="state">Which user is active; drives which database every read/write targets.</param>
/// <param name="factory">Opens a user's database on demand.</param>
/// <param name="opLog">Optional operation log handed to the backing store.</param>
public sealed class UserDocumentStore(AuthState state, UserDbContextFactory factory, IOpLog? opLog = null) : IDocumentStore
{
    private Guid? _for;
    private IDocumentStore? _inner;

    /// <summary>The store for the current user, recreated on a user switch. Null while nobody is signed in.</summary>
    private IDocumentStore? Inner
    {
        get
        {
            var id = state.CurrentUser?.Id;
            // Clearing the cache on sign-out means the same user signing in again also gets a
            // fresh store.
            if (id is null) { _inner = null; _for = null; return null; }
            // Comparing the id with _for on every access means a user switch builds a new backing
            // store before the next read or write. Switching back to an earlier user builds a
            // fresh store as well, because only one is cached.
            if (id != _for) { _inner = new SqliteDocumentStore(factory, opLog); _for = id; }
            return _inner;
        }
    }

    public IReadOnlyList<SyncDocument> GetByType(string type) => Inner?.GetByType(type) ?? [];
    public SyncDocument? Get(Guid id) => Inner?.Get(id);
    public void Save(SyncDocument doc) => Inner?.Save(doc);
    /// <summary>
    /// With nobody signed in this reports false, the same as a rejected save, so callers cannot
    /// tell the two cases apart.
    /// </summary>
    public bool TrySave(SyncDocument doc, SyncDocument known, IReadOnlyList<OpRecord>? ops = null) => Inner?.TrySave(doc, known, ops) ?? false;
    public void SoftDelete(Guid id) => Inner?.SoftDelete(id);
    public IReadOnlyList<SyncDocument> GetDeletedByType(string type) => Inner?.GetDeletedByType(type) ?? [];
    public void Restore(Guid id) => Inner?.Restore(id);
}
