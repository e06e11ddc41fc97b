using System.Text;
using System.Text.Json;

namespace CyteMex.UI.Services;

/// <summary>One remembered operator's cached bundle; the blob columns match
/// sync_entries. Username is permanently bound to the bundle — the store keys
/// on it and never re-labels one.</summary>
public sealed class StoredBundle
{
    public string Username { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string SaltB64 { get; set; } = "";
    public string NonceB64 { get; set; } = "";
    public string CiphertextB64 { get; set; } = "";

    /// <summary>Consecutive wrong offline passwords. Not part of the crypto blob.</summary>
    public int FailCount { get; set; }
}

/// <summary>Per-device bundle cache (multi-user offline login). List/Get read the
/// encrypted envelopes; Delete is the logout wipe.</summary>
public interface IOfflineBundleStore
{
    bool SupportsOffline => true;
    IReadOnlyList<StoredBundle> List();
    StoredBundle? Get(string username);
    void Save(StoredBundle bundle);
    void Delete(string username);
    string? GetLastUsername();
    void SetLastUsername(string username);
}

/// <summary>Desktop store over a directory, one hex-named file per bundle.</summary>
public sealed class FileOfflineBundleStore : IOfflineBundleStore
{
    private readonly string _rootDir;
    public FileOfflineBundleStore(string rootDir) => _rootDir = rootDir;

    private string LastUserPath => Path.Combine(_rootDir, "lastuser.txt");

    private string PathFor(string username)
    {
        // Hex of the UTF-8 bytes yields a file name of only 0-9 and A-F for any username, and
        // distinct usernames give distinct files, e.g. "ab" becomes "6162.json".
        string fileName = Convert.ToHexString(Encoding.UTF8.GetBytes(username));
        return Path.Combine(_rootDir, fileName + ".json");
    }

    public IReadOnlyList<StoredBundle> List()
    {
        if (!Directory.Exists(_rootDir)) return [];
        List<StoredBundle> list = [];
        // The "*.json" pattern keeps lastuser.txt out of the listing.
        foreach (string path in Directory.EnumerateFiles(_rootDir, "*.json"))
        {
            try
            {
                // A file holding only JSON null deserializes to null and is skipped.
                var bundle = JsonSerializer.Deserialize<StoredBundle>(File.ReadAllText(path));
                if (bundle is not null) list.Add(bundle);
            }
            catch (JsonException) { /* skip corrupt entries */ }
        }
        // Sorting by username makes the order independent of directory enumeration order.
        return list.OrderBy(b => b.Username).ToList();
    }

    public StoredBundle? Get(string username)
    {
        string path = PathFor(username);
        if (!File.Exists(path)) return null;
        // A corrupt file reads as no bundle, the same as a missing one.
        try { return JsonSerializer.Deserialize<StoredBundle>(File.ReadAllText(path)); }
        catch (JsonException) { return null; }
    }

    public void Save(StoredBundle bundle)
    {
        Directory.CreateDirectory(_rootDir);
        // Overwrites the whole file, so saving an existing user replaces every field, FailCount
        // included.
        File.WriteAllText(PathFor(bundle.Username), JsonSerializer.Serialize(bundle));
    }

    public void Delete(string username)
    {
        string path = PathFor(username);
        // Deleting a user with no file does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Trimmed on read, so a trailing newline in the file is ignored; the name is not checked
    /// against stored bundles.
    /// </summary>
    public string? GetLastUsername() =>
        File.Exists(LastUserPath) ? File.ReadAllText(LastUserPath).Trim() : null;

    public void SetLastUsername(string username)
    {
        Directory.CreateDirectory(_rootDir);
        File.WriteAllText(LastUserPath, username);
    }
}
