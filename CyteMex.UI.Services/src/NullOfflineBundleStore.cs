namespace CyteMex.UI.Services;

/// <summary>No offline storage wired (tests / the default engine). All reads are empty, all writes are no-ops.</summary>
public sealed class NullOfflineBundleStore : IOfflineBundleStore
{
    /// <summary>
    /// Callers that check SupportsOffline skip offline storage entirely for this store.
    /// </summary>
    public bool SupportsOffline => false;
    public IReadOnlyList<StoredBundle> List() => [];
    public StoredBundle? Get(string username) => null;
    public void Save(StoredBundle bundle) { }
    public void Delete(string username) { }
    public string? GetLastUsername() => null;
    public void SetLastUsername(string username) { }
}
