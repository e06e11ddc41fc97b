/*
 * Stores SDD analyses as whole JSON documents in an IDocumentStore, one document per analysis
 * keyed by its Id. Every edit to activities, systems or events takes the same path: Load
 * deserializes the full analysis, the method changes it in memory, and Persist serializes and
 * saves it again with this device's Id and the stored creation time. Deleting an analysis is a
 * soft delete in the document store, while purging only sets the Purged flag in the payload so the
 * listing methods hide it. Events have their own per-system recycle bin in DeletedEvents. The
 * first GetAnalyses call on an empty store writes a demo analysis.
 */
using Soltelix.Core;
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

/// <summary>SQLite-backed <see cref="ISddStore"/> — each <see cref="SddAnalysis"/> is one document
/// (SDD trees are small), so saving re-writes the whole analysis.</summary>
public sealed class SqliteSddStore : ISddStore
{
    /// <summary>
    /// Every read and write in this class goes through this store.
    /// </summary>
    private IDocumentStore _docs;
    /// <summary>
    /// Supplies the DeviceId that Persist writes into each document it builds.
    /// </summary>
    private IDeviceInfo _device;
    /// <summary>
    /// Document type tag written by Persist and used to filter the listing, recycle-bin and seeding
    /// queries.
    /// </summary>
    public const string AnalysisType = "SddAnalysis";
    public SqliteSddStore(IDocumentStore docs, IDeviceInfo device) { _docs = docs; _device = device; }

    public IReadOnlyList<SddAnalysis> GetAnalyses()
    {
        // Seeding runs before the query so that a fresh store returns the demo analysis on the
        // first call rather than an empty list.
        EnsureSeeded();
        // Documents purged through PurgeAnalysis are still stored, so they are dropped here by
        // their Purged flag.
        return _docs.GetByType(AnalysisType).Select(d => SyncJson.Deserialize<SddAnalysis>(d.PayloadJson)).Where(a => !a.Purged).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing like Load, and it applies no Purged
    /// filter.
    /// </summary>
    public SddAnalysis? GetAnalysis(Guid id) => _docs.Get(id) is { } d ? SyncJson.Deserialize<SddAnalysis>(d.PayloadJson) : null;

    public SddAnalysis CreateAnalysis(string name)
    {
        // This CreatedUtc becomes the document's creation time, because Persist finds no stored
        // document for a fresh Guid.
        var a = new SddAnalysis { Id = Guid.NewGuid(), Name = name, CreatedUtc = DateTime.UtcNow };
        Persist(a);
        return a;
    }

    /// <summary>
    /// Handled by the document store's soft delete; GetDeletedAnalyses and RestoreAnalysis work on
    /// the same deleted set.
    /// </summary>
    public void DeleteAnalysis(Guid id) => _docs.SoftDelete(id);

    // ── Recycle bin ─────────────────────────────────────────────────────────

    public IReadOnlyList<SddAnalysis> GetDeletedAnalyses()
        => _docs.GetDeletedByType(AnalysisType).Select(d => SyncJson.Deserialize<SddAnalysis>(d.PayloadJson)).Where(a => !a.Purged).ToList();

    public void RestoreAnalysis(Guid id) => _docs.Restore(id);

    public void PurgeAnalysis(Guid id)
    {
        // Only a deleted analysis can be purged, so an active or unknown id returns without any
        // change.
        var d = _docs.GetDeletedByType(AnalysisType).FirstOrDefault(x => x.Id == id);
        if (d is null) return;
        var a = SyncJson.Deserialize<SddAnalysis>(d.PayloadJson);
        // The document is kept and only flagged, and both listing methods filter it out by this
        // flag.
        a.Purged = true;
        d.PayloadJson = SyncJson.Serialize(a);
        // The fetched document is saved directly, so its DeviceId and CreatedUtc stay as they were
        // instead of being restamped by Persist.
        _docs.Save(d);
    }

    public SddAnalysis DuplicateAnalysis(Guid id, bool includeData, string newName)
    {
        // Works on a deserialized copy: StudyDuplicator.Reidentify is given a fresh Guid before
        // anything else changes, and Persist then saves under whatever Id the copy carries.
        var src = GetAnalysis(id) ?? throw new InvalidOperationException($"SddAnalysis {id} not found.");
        StudyDuplicator.Reidentify(src, Guid.NewGuid());
        src.Name = newName;
        src.CreatedUtc = DateTime.UtcNow;
        // Cleared so that a copy made from a purged source still shows up in GetAnalyses.
        src.Purged = false;
        // Without data, activities and system settings are kept, but every system's live and
        // recycled events are emptied.
        if (!includeData)
            foreach (var sys in src.Systems) { sys.Events.Clear(); sys.DeletedEvents.Clear(); }
        Persist(src);
        return src;
    }

    // ── Activities ──────────────────────────────────────────────────────────

    public SddActivity AddActivity(Guid analysisId, string name, Guid? systemId = null)
    {
        var a = Load(analysisId);
        // A null systemId leaves the activity unattached, and a given systemId is not checked
        // against the analysis's systems.
        var act = new SddActivity { Id = Guid.NewGuid(), Name = name, SystemId = systemId };
        a.Activities.Add(act);
        Persist(a);
        return act;
    }

    public void RenameActivity(Guid analysisId, Guid activityId, string name)
    {
        var a = Load(analysisId);
        // First throws InvalidOperationException for an unknown activity before Persist runs, so a
        // bad id saves nothing.
        a.Activities.First(x => x.Id == activityId).Name = name;
        Persist(a);
    }

    public void DeleteActivity(Guid analysisId, Guid activityId)
    {
        var a = Load(analysisId);
        a.Activities.RemoveAll(x => x.Id == activityId);
        // References are cleared in both live and recycled events, so restoring an event never
        // brings back a link to the removed activity.
        foreach (var sys in a.Systems)
        {
            foreach (var ev in sys.Events)
                if (ev.ActivityId == activityId) ev.ActivityId = null;
            foreach (var ev in sys.DeletedEvents)
                if (ev.ActivityId == activityId) ev.ActivityId = null;
        }
        Persist(a);
    }

    public void SetActivityTag(Guid analysisId, Guid activityId, CategoryDimension dim, Guid? categoryId, bool byAi = false)
    {
        var a = Load(analysisId);
        var act = a.Activities.First(x => x.Id == activityId);
        // Indexer assignment adds or replaces the dimension, and a null categoryId is stored as an
        // explicit null, which differs from having no key.
        act.CategoryTags[dim] = categoryId;
        // AiTags marks dimensions whose value came from AI, and a manual set or a null value
        // removes the mark. Example: byAi true with a null categoryId stores null and still clears
        // the mark.
        if (byAi && categoryId != null) act.AiTags.Add(dim); else act.AiTags.Remove(dim);
        Persist(a);
    }

    // ── Systems & events ────────────────────────────────────────────────────

    public SddSystem AddSystem(Guid analysisId, string name, SddSystemKind kind)
    {
        var a = Load(analysisId);
        // New systems start with LocalActivities true until SetSystemScope changes it.
        var sys = new SddSystem { Id = Guid.NewGuid(), Name = name, LocalActivities = true, Kind = kind };
        a.Systems.Add(sys);
        Persist(a);
        return sys;
    }

    public void SetSystemScope(Guid analysisId, Guid systemId, bool localActivities)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).LocalActivities = localActivities;
        Persist(a);
    }

    public void SetSystemKind(Guid analysisId, Guid systemId, SddSystemKind kind)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Kind = kind;
        Persist(a);
    }

    public void SetSystemDescription(Guid analysisId, Guid systemId, string description)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Description = description;
        Persist(a);
    }

    public void RenameSystem(Guid analysisId, Guid systemId, string name)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Name = name;
        Persist(a);
    }

    public void DeleteSystem(Guid analysisId, Guid systemId)
    {
        var a = Load(analysisId);
        // The system's live and recycled events go with it, while activities whose SystemId names
        // it are left as they are.
        a.Systems.RemoveAll(x => x.Id == systemId);
        Persist(a);
    }

    public SddEvent AddEvent(Guid analysisId, Guid systemId, Guid? activityId, DateTime timestampUtc, int performance, bool connected)
    {
        var a = Load(analysisId);
        var sys = a.Systems.First(x => x.Id == systemId);
        // The reference is the event with the latest timestamp, not the one added last, because
        // RestoreEvent appends and the list is unsorted.
        var last = sys.Events.Count == 0 ? null : sys.Events.MaxBy(e => e.TimestampUtc);
        // The new event copies that event's Index, or gets 1 when the system has no events.
        // Example: events at 10:00 with Index 2 and 10:05 with Index 3 give the new event Index 3,
        // whatever its own timestamp.
        var ev = new SddEvent { Id = Guid.NewGuid(), TimestampUtc = timestampUtc, ActivityId = activityId, Performance = performance, Connected = connected, Index = last?.Index ?? 1 };
        sys.Events.Add(ev);
        Persist(a);
        return ev;
    }

    public void UpdateEvent(Guid analysisId, Guid systemId, Guid eventId, Guid? activityId, int performance, bool connected)
    {
        var a = Load(analysisId);
        // Only live events are searched, so an event in DeletedEvents must be restored before it
        // can be edited here, or First throws.
        var ev = a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId);
        ev.ActivityId = activityId;
        ev.Performance = performance;
        ev.Connected = connected;
        Persist(a);
    }

    public void SetEventTime(Guid analysisId, Guid systemId, Guid eventId, DateTime timestampUtc)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId).TimestampUtc = timestampUtc;
        Persist(a);
    }

    public void SetEventIndex(Guid analysisId, Guid systemId, Guid eventId, int index)
    {
        // Checked before Load, so an index of 0 or below throws without reading or writing the
        // store.
        if (index < 1) throw new ArgumentOutOfRangeException(nameof(index), index, "Event index starts at 1.");
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId).Index = index;
        Persist(a);
    }

    public void SetEventDescription(Guid analysisId, Guid systemId, Guid eventId, string description)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId).Description = description;
        Persist(a);
    }

    public void SetEventTag(Guid analysisId, Guid systemId, Guid eventId, CategoryDimension dim, Guid? categoryId)
    {
        var a = Load(analysisId);
        // Setting null keeps an explicit null override, while ClearEventTag removes the key
        // altogether.
        a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId).CategoryOverrides[dim] = categoryId;
        Persist(a);
    }

    public void ClearEventTag(Guid analysisId, Guid systemId, Guid eventId, CategoryDimension dim)
    {
        var a = Load(analysisId);
        // Removing a key that is absent changes nothing, but the analysis is still saved.
        a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId).CategoryOverrides.Remove(dim);
        Persist(a);
    }

    public void SetEventExclusive(Guid analysisId, Guid systemId, Guid eventId, bool exclusive)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).Events.First(x => x.Id == eventId).Exclusive = exclusive;
        Persist(a);
    }

    public void DeleteEvent(Guid analysisId, Guid systemId, Guid eventId)
    {
        var a = Load(analysisId);
        var sys = a.Systems.First(x => x.Id == systemId);
        var ev = sys.Events.FirstOrDefault(x => x.Id == eventId);
        // Moves the event into the system's recycle bin; an unknown event id changes nothing but
        // still saves.
        if (ev is not null) { sys.Events.Remove(ev); sys.DeletedEvents.Add(ev); }
        Persist(a);
    }

    public void RestoreEvent(Guid analysisId, Guid systemId, Guid eventId)
    {
        var a = Load(analysisId);
        var sys = a.Systems.First(x => x.Id == systemId);
        var ev = sys.DeletedEvents.FirstOrDefault(x => x.Id == eventId);
        // Restored events are appended at the end of Events, so list order is not time order.
        if (ev is not null) { sys.DeletedEvents.Remove(ev); sys.Events.Add(ev); }
        Persist(a);
    }

    public void PurgeEvent(Guid analysisId, Guid systemId, Guid eventId)
    {
        var a = Load(analysisId);
        // Only the recycle bin is searched, so a live event with the same id is left alone.
        a.Systems.First(x => x.Id == systemId).DeletedEvents.RemoveAll(x => x.Id == eventId);
        Persist(a);
    }

    public void ClearRecycleBin(Guid analysisId, Guid systemId)
    {
        var a = Load(analysisId);
        a.Systems.First(x => x.Id == systemId).DeletedEvents.Clear();
        Persist(a);
    }

    /// <summary>
    /// Each mutating method starts here, so an unknown analysis throws InvalidOperationException
    /// before any change is made.
    /// </summary>
    private SddAnalysis Load(Guid id)
        => SyncJson.Deserialize<SddAnalysis>((_docs.Get(id) ?? throw new InvalidOperationException($"SddAnalysis {id} not found.")).PayloadJson);

    private void Persist(SddAnalysis analysis)
    {
        // Reads the stored document only to keep its CreatedUtc; a first save falls back to the
        // analysis's own CreatedUtc.
        var existing = _docs.Get(analysis.Id);
        _docs.Save(new SyncDocument
        {
            Id = analysis.Id,
            Type = AnalysisType,
            PayloadJson = SyncJson.Serialize(analysis),
            DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? analysis.CreatedUtc
        });
    }

    /// <summary>One default analysis (with a few demo rows) so the editor has something to land on.</summary>
    private void EnsureSeeded()
    {
        // Seeds only when no documents of this type exist at all, active or deleted.
        if (_docs.GetByType(AnalysisType).Count > 0 || _docs.GetDeletedByType(AnalysisType).Any()) return;
        // Categories come from a category store over the same documents, so the demo tags refer to
        // catalog entries by their Ids.
        var catalog = new SqliteCategoryStore(_docs, _device).GetCatalog();
        var mechs = catalog.Values(CategoryDimension.M);
        var bodys = catalog.Values(CategoryDimension.B);
        // A code missing from the catalog yields null, leaving that activity without a tag in that
        // dimension.
        Guid? ByCode(IReadOnlyList<Category> cats, string code) => cats.FirstOrDefault(i => i.Code == code)?.Id;
        var activities = new[]
        {
            new SddActivity { Id = Guid.NewGuid(), Name = "Montaža", CategoryTags = new Dictionary<CategoryDimension, Guid?> { [CategoryDimension.M] = ByCode(mechs, "MH"), [CategoryDimension.B] = ByCode(bodys, "BH") } },
            new SddActivity { Id = Guid.NewGuid(), Name = "Transport", CategoryTags = new Dictionary<CategoryDimension, Guid?> { [CategoryDimension.M] = ByCode(mechs, "MP"), [CategoryDimension.B] = ByCode(bodys, "BP") } },
            new SddActivity { Id = Guid.NewGuid(), Name = "Kontrola", CategoryTags = new Dictionary<CategoryDimension, Guid?> { [CategoryDimension.M] = ByCode(mechs, "MZ"), [CategoryDimension.B] = ByCode(bodys, "BZ") } },
            new SddActivity { Id = Guid.NewGuid(), Name = "Odmor", CategoryTags = new Dictionary<CategoryDimension, Guid?> { [CategoryDimension.M] = ByCode(mechs, "MX"), [CategoryDimension.B] = ByCode(bodys, "BX") } }
        };

        // The demo events span 35 minutes starting an hour back, so all of them lie in the past.
        var start = DateTime.UtcNow.AddHours(-1);
        // The fourth event has no activity and Connected false, and no Index is set, so every
        // event keeps SddEvent's default.
        var events = new[]
        {
            new SddEvent { Id = Guid.NewGuid(), TimestampUtc = start,                          ActivityId = activities[0].Id, Performance = 100, Connected = true },
            new SddEvent { Id = Guid.NewGuid(), TimestampUtc = start.AddMinutes(8),      ActivityId = activities[2].Id, Performance = 105, Connected = true },
            new SddEvent { Id = Guid.NewGuid(), TimestampUtc = start.AddMinutes(15),     ActivityId = activities[1].Id, Performance =  95, Connected = true },
            new SddEvent { Id = Guid.NewGuid(), TimestampUtc = start.AddMinutes(22),     ActivityId = null,             Performance = 100, Connected = false },
            new SddEvent { Id = Guid.NewGuid(), TimestampUtc = start.AddMinutes(27),     ActivityId = activities[3].Id, Performance = 100, Connected = true },
            new SddEvent { Id = Guid.NewGuid(), TimestampUtc = start.AddMinutes(35),     ActivityId = activities[0].Id, Performance = 110, Connected = true }
        };

        // The events are copied into a new list, which the system then holds as its own
        // collection.
        var system = new SddSystem { Id = Guid.NewGuid(), Name = "Delavec 1", Kind = SddSystemKind.Person, Events = new List<SddEvent>(events) };
        var seed = new SddAnalysis
        {
            Id = Guid.NewGuid(),
            Name = "Demo SDD analiza",
            CreatedUtc = DateTime.UtcNow.AddHours(-1),
            Activities = new List<SddActivity>(activities),
            Systems = new List<SddSystem> { system }
        };
        // Persist finds no stored document for the new Id, so the seed keeps the CreatedUtc of one
        // hour ago.
        Persist(seed);
    }
}
