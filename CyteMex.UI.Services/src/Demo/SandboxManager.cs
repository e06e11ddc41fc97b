using Microsoft.Data.Sqlite;
using CyteMex.Data;

namespace CyteMex.UI.Services.Demo;

/// Builds + manages the demo data: one frozen TEMPLATE (seed) db, then one
/// writable SANDBOX per account and day, copied from it.
public sealed class SandboxManager
{
    /// <summary>
    /// Static, so every SandboxManager in the process shares one build lock and the template is
    /// never seeded twice at once.
    /// </summary>
    private static readonly object _templateLock = new();

    private readonly DemoOptions _opt;
    private readonly IDeviceInfo _device;

    public SandboxManager(DemoOptions options, IDeviceInfo device)
    {
        _opt = options;
        _device = device;
    }

    public string TemplatePath => Path.Combine(_opt.DataDir, "template.db");
    public string SandboxDir => Path.Combine(_opt.DataDir, "sandboxes");

    /// Idempotent: builds the frozen template db (seeded by the stores) once, on demand.
    public void EnsureTemplate()
    {
        Directory.CreateDirectory(_opt.DataDir);
        // Fast path with no lock: TemplatePath only ever appears through the rename below, so if
        // it exists it is fully seeded.
        if (File.Exists(TemplatePath)) return;

        lock (_templateLock)
        {
            if (File.Exists(TemplatePath)) return; // raced: built by another request
            // All seeding goes to a side file, so a half-built template is never visible under
            // TemplatePath.
            string tmp = TemplatePath + ".building";
            if (File.Exists(tmp)) File.Delete(tmp); // stale partial from a crash
            IDocumentStore docs = new SandboxDocumentStoreFactory(tmp).Create();
            new SqliteCategoryStore(docs, _device).GetCatalog(); // seeds categories
            new SqliteMmaStore(docs, _device).GetStudies(); // seeds MMA too
            new SqliteSddStore(docs, _device).GetAnalyses(); // seeds SdD too
            new SqliteZ2Store(docs, _device).GetAnalyses(); // seeds Z2 too
            new SqlitePlanTimeStore(docs, _device).GetDocuments(); // seeds PlanTime too
            // Pooled connections still point at the temporary file; drop them before the rename.
            SqliteConnection.ClearAllPools();
            // The rename happens only after every store has seeded, which is what makes the
            // existence checks above sufficient.
            File.Move(tmp, TemplatePath);
        }
    }

    /// Idempotent per (account,day): first request of the day creates the
    /// account's copy. Old-day files are purged opportunistically by the caller.
    public string EnsureSandbox(Guid accountId, DateOnly today)
    {
        EnsureTemplate();
        Directory.CreateDirectory(SandboxDir);
        // Account Guid in N format (32 hex digits, no dashes), a dash, then 8 date digits; the
        // cleanup parses the part after the last dash.
        string file = Path.Combine(SandboxDir, $"{accountId:N}-{today:yyyyMMdd}.db");
        // An existing copy is never overwritten, so the account's edits survive until the day
        // rolls over.
        if (!File.Exists(file)) File.Copy(TemplatePath, file);
        return file;
    }

    /// Deletes per-user demo DBs from previous days (day-rollover reset).
    public int CleanupOldSandboxes(DateOnly today)
    {
        if (!Directory.Exists(SandboxDir)) return 0;
        // Pooled connections would keep old sandbox files open; drop them before deleting.
        SqliteConnection.ClearAllPools();
        int removed = 0;
        foreach (string f in Directory.EnumerateFiles(SandboxDir, "*.db"))
        {
            string name = Path.GetFileNameWithoutExtension(f);
            int dash = name.LastIndexOf('-');
            // Files that don't end in a dash plus exactly 8 characters are not sandbox copies and
            // are left alone.
            if (dash < 0 || name.Length - dash - 1 != 8) continue;
            if (!DateOnly.TryParseExact(name[(dash + 1)..], "yyyyMMdd", out var d)) continue;
            // Only strictly earlier days are removed; today's and future-dated copies stay.
            if (d >= today) continue;
            // Only successful deletes are counted.
            try { File.Delete(f); removed++; }
            catch (IOException) { /* in use — retried on a later cleanup */ }
        }
        return removed;
    }

    /// Deletes per-account media folders (media/<account>-<yyyyMMdd>/) from
    /// previous days — the same day-rollover sweep as CleanupOldSandboxes.
    public int CleanupOldMediaDirs(DateOnly today)
    {
        string mediaDir = Path.Combine(_opt.DataDir, "media");
        if (!Directory.Exists(mediaDir)) return 0;
        int removed = 0;
        foreach (string dir in Directory.EnumerateDirectories(mediaDir))
        {
            string name = Path.GetFileName(dir);
            // Same naming rule as the sandbox files: the last dash and then exactly 8 date digits.
            int dash = name.LastIndexOf('-');
            if (dash < 0 || name.Length - dash - 1 != 8) continue;
            if (!DateOnly.TryParseExact(name[(dash + 1)..], "yyyyMMdd", out var d)) continue;
            if (d >= today) continue;
            // Recursive: the folder goes with all its media.
            try { Directory.Delete(dir, recursive: true); removed++; }
            catch (IOException) { /* foldern kan vara öppen — nästa rensning försöker igen */ }
        }
        return removed;
    }
}
