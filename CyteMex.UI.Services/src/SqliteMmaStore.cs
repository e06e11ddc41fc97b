/*
 * Keeps each MMA study as one whole document and offers edits at study and detail level. Every
 * detail edit runs the same cycle: Load reads and deserializes the study by id, throwing if it is
 * absent. The method then changes the in-memory object, and Persist serializes the entire study
 * back while keeping the stored creation time. Deleted studies stay as soft-deleted documents:
 * restore brings them back, and purge sets a Purged flag that both listings filter out. The first
 * GetStudies call on an empty store seeds one generated demo study.
 */
using Soltelix.Core;
using Soltelix.Core.Categories;
using Soltelix.Core.Mma;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

/// <summary>SQLite-backed <see cref="IMmaStore"/> – each <see cref="MmaStudy"/> lives as one document in the shared
/// <c>Documents</c> table (type <c>MmaStudy</c>), so studies ride the same local-store → sync pipeline as the other
/// documents.</summary>
public sealed class SqliteMmaStore : IMmaStore
{
    /// <summary>
    /// Studies are saved and listed under this type, and both GetByType and GetDeletedByType query
    /// by it.
    /// </summary>
    public const string StudyType = "MmaStudy";

    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    public SqliteMmaStore(IDocumentStore docs, IDeviceInfo device) { _docs = docs; _device = device; }

    public IReadOnlyList<MmaStudy> GetStudies()
    {
        // Seeding runs before the query, so the demo study already appears in the first result.
        EnsureSeeded();   // first app start on a clean DB → the demo study (wipe the data file to re-seed)
        return _docs.GetByType(StudyType)
            .Select(d => SyncJson.Deserialize<MmaStudy>(d.PayloadJson))
            .Where(s => !s.Purged)   // hard-removed from the trash stops being shown at all
            .ToList();
    }

    public MmaStudy? GetStudy(Guid id)
    {
        var doc = _docs.Get(id);
        return doc is null ? null : SyncJson.Deserialize<MmaStudy>(doc.PayloadJson);
    }

    public void DeleteStudy(Guid id) => _docs.SoftDelete(id);

    /// <summary>
    /// Lists the soft-deleted studies for the trash and hides the purged ones here too.
    /// </summary>
    public IReadOnlyList<MmaStudy> GetDeletedStudies() =>
        _docs.GetDeletedByType(StudyType).Select(d => SyncJson.Deserialize<MmaStudy>(d.PayloadJson)).Where(s => !s.Purged).ToList();

    public void RestoreStudy(Guid id) => _docs.Restore(id);

    public void PurgeStudy(Guid id)
    {
        // Only a soft-deleted study can be purged, because the lookup searches only deleted
        // documents. An active or unknown id returns without any change.
        var doc = _docs.GetDeletedByType(StudyType).FirstOrDefault(d => d.Id == id);
        if (doc is null) return;
        var s = SyncJson.Deserialize<MmaStudy>(doc.PayloadJson);
        s.Purged = true;
        // The document taken from the deleted list is saved with only its payload replaced.
        doc.PayloadJson = SyncJson.Serialize(s);
        _docs.Save(doc);   // the Purged flag hides it from the trash listing
    }

    public MmaStudy DuplicateStudy(Guid id, bool includeData, string newName)
    {
        // The duplicate starts from a freshly deserialized copy, so the source study's document is
        // not changed.
        var copy = GetStudy(id) ?? throw new InvalidOperationException($"MmaStudy {id} not found.");
        StudyDuplicator.Reidentify(copy, Guid.NewGuid());   // new ids throughout
        copy.Name = newName;
        copy.CreatedUtc = DateTime.UtcNow;
        copy.Purged = false;
        // Without data, only the observations are dropped, and activities, points and circuits are
        // kept.
        if (!includeData) copy.Observations.Clear();
        Persist(copy);
        return copy;
    }

    public MmaStudy CreateStudy(string name)
    {
        // New studies start at the P95 confidence level, and other settings keep their type
        // defaults.
        var s = new MmaStudy { Id = Guid.NewGuid(), Name = name, CreatedUtc = DateTime.UtcNow, Confidence = MmaConfidenceLevel.P95 };
        Persist(s);
        return s;
    }

    public MmaActivity AddActivity(Guid studyId, string name, string? category = null)
    {
        var s = Load(studyId);
        var a = new MmaActivity { Id = Guid.NewGuid(), Name = name, Category = category };
        s.Activities.Add(a);
        Persist(s);
        return a;
    }

    public MmaObservationPoint AddPoint(Guid studyId, string name)
    {
        var s = Load(studyId);
        var p = new MmaObservationPoint { Id = Guid.NewGuid(), Name = name };
        s.Points.Add(p);
        Persist(s);
        return p;
    }

    public void RecordObservation(Guid studyId, Guid activityId, Guid pointId, int roundNumber = 0, Guid? circuitId = null)
    {
        var s = Load(studyId);
        // Observations are appended in the order they are recorded, and UndoLast relies on that
        // order.
        s.Observations.Add(new MmaObservation { Id = Guid.NewGuid(), ActivityId = activityId, ObservationPointId = pointId, TimestampUtc = DateTime.UtcNow, RoundNumber = roundNumber, CircuitId = circuitId });
        Persist(s);
    }

    public void UndoLast(Guid studyId)
    {
        var s = Load(studyId);
        // Removes the most recently appended observation. With none left, the study is still saved
        // unchanged.
        if (s.Observations.Count > 0) s.Observations.RemoveAt(s.Observations.Count - 1);
        Persist(s);
    }

    public void SetConfidence(Guid studyId, MmaConfidenceLevel level)
    {
        var s = Load(studyId);
        s.Confidence = level;
        Persist(s);
    }

    public void SetRecordingMode(Guid studyId, MmaRecordingMode mode)
    {
        var s = Load(studyId);
        s.RecordingMode = mode;
        Persist(s);
    }

    public MmaCircuit AddCircuit(Guid studyId, string name)
    {
        var s = Load(studyId);
        var c = new MmaCircuit { Id = Guid.NewGuid(), Name = name };
        s.Circuits.Add(c);
        Persist(s);
        return c;
    }

    public void RenameCircuit(Guid studyId, Guid circuitId, string name)
    {
        var s = Load(studyId);
        // First throws if the circuit id is unknown, so nothing is saved. The other circuit and
        // activity edits that use First behave the same way.
        s.Circuits.First(c => c.Id == circuitId).Name = name;
        Persist(s);
    }

    public void DeleteCircuit(Guid studyId, Guid circuitId)
    {
        var s = Load(studyId);
        s.Circuits.RemoveAll(c => c.Id == circuitId);   // observations recorded keep their (now dangling) CircuitId
        Persist(s);
    }

    public void AddPointToCircuit(Guid studyId, Guid circuitId, Guid pointId)
    {
        var s = Load(studyId);
        var c = s.Circuits.First(c => c.Id == circuitId);
        // A point already in the circuit is not added again, so each point appears at most once.
        if (!c.PointIds.Contains(pointId)) c.PointIds.Add(pointId);
        Persist(s);
    }

    public void RemovePointFromCircuit(Guid studyId, Guid circuitId, Guid pointId)
    {
        var s = Load(studyId);
        s.Circuits.First(c => c.Id == circuitId).PointIds.Remove(pointId);
        Persist(s);
    }

    public void MovePointInCircuit(Guid studyId, Guid circuitId, Guid pointId, int delta)
    {
        var s = Load(studyId);
        var c = s.Circuits.First(c => c.Id == circuitId);
        var i = c.PointIds.IndexOf(pointId);
        if (i < 0) return;
        // The target index is clamped to the list bounds. With 6 points, moving index 4 by +3
        // gives 7, which is clamped to 5, so the point goes last.
        var j = Math.Clamp(i + delta, 0, c.PointIds.Count - 1);
        // A move that ends where it started, such as -1 on the first point, saves nothing.
        if (j == i) return;
        // After RemoveAt the list is one shorter, yet Insert still puts the point at final index
        // j. For [a,b,c,d], moving b by +2 gives [a,c,d,b].
        c.PointIds.RemoveAt(i); c.PointIds.Insert(j, pointId);
        Persist(s);
    }

    public void SetAutoAdvance(Guid studyId, bool on)
    {
        var s = Load(studyId);
        s.AutoAdvance = on;
        Persist(s);
    }

    public void SetActivityTag(Guid studyId, Guid activityId, CategoryDimension dim, Guid? categoryId)
    {
        var s = Load(studyId);
        var act = s.Activities.First(a => a.Id == activityId);
        // A null category clears the manual tag for that dimension, and otherwise the tag is set
        // or replaced.
        if (categoryId is { } cid) act.CategoryTags[dim] = cid; else act.CategoryTags.Remove(dim);
        act.AiTags.Remove(dim);   // an override supersedes a standing AI suggestion for that dimension
        Persist(s);
    }

    /// <summary>
    /// Every edit reads the study fresh from the store, and an unknown id throws
    /// InvalidOperationException.
    /// </summary>
    private MmaStudy Load(Guid studyId) => SyncJson.Deserialize<MmaStudy>((_docs.Get(studyId) ?? throw new InvalidOperationException($"MmaStudy {studyId} not found.")).PayloadJson);

    private void Persist(MmaStudy study)
    {
        var existing = _docs.Get(study.Id);   // preserve the original CreatedUtc on re-save
        // On the first save a study keeps its own CreatedUtc, which is how the demo study keeps
        // its backdated time.
        _docs.Save(new SyncDocument { Id = study.Id, Type = StudyType, PayloadJson = SyncJson.Serialize(study), DeviceId = _device.DeviceId, CreatedUtc = existing?.CreatedUtc ?? study.CreatedUtc });
    }

    /// <summary>One demo study (15 activities, 12 points, 120 weighted observations across two circuits) on the first
    /// launch that finds no studies, so there is something to look at and play with. Seeded random.</summary>
    private void EnsureSeeded()
    {
        // Seeds only when no study documents exist at all, active or deleted.
        if (_docs.GetByType(StudyType).Count > 0 || _docs.GetDeletedByType(StudyType).Any()) return;
        // Created three hours in the past with auto-advance on.
        var s = new MmaStudy { Id = Guid.NewGuid(), Name = "Demo analiza", CreatedUtc = DateTime.UtcNow.AddHours(-3), Confidence = MmaConfidenceLevel.P95, RecordingMode = MmaRecordingMode.Obhod, AutoAdvance = true };
        var acts = new[] {
            new MmaActivity { Id = Guid.NewGuid(), Name = "Montaža", Category = "Glavno delo" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Obdelava", Category = "Glavno delo" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Kontrola", Category = "Glavno delo" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Pakiranje", Category = "Glavno delo" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Nastavljanje", Category = "Glavno delo" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Transport", Category = "Pomožno" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Priprava", Category = "Pomožno" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Čiščenje", Category = "Pomožno" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Dokumentacija", Category = "Pomožno" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Čakanje na material", Category = "Motnje" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Okvara stroja", Category = "Motnje" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Čakanje na navodila", Category = "Motnje" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Zastoj", Category = "Motnje" }, new MmaActivity { Id = Guid.NewGuid(), Name = "Odmor", Category = "Osebno" },
            new MmaActivity { Id = Guid.NewGuid(), Name = "Odsotnost", Category = "Osebno" } };
        s.Activities.AddRange(acts);
        var pts = new[] {
            new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Stiskalnica A" }, new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Stiskalnica B" },
            new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Montaža 1" }, new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Montaža 2" },
            new MmaObservationPoint { Id = Guid.NewGuid(), Name = "CNC 3" }, new MmaObservationPoint { Id = Guid.NewGuid(), Name = "CNC 4" },
            new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Pakiranje 1" }, new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Pakiranje 2" },
            new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Kontrola 1" }, new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Skladišče" },
            new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Lakirnica" }, new MmaObservationPoint { Id = Guid.NewGuid(), Name = "Varjenje" } };
        s.Points.AddRange(pts);
        // The first six points form the first circuit and the other six the second, and the
        // observation loop relies on this split at index 6.
        s.Circuits.Add(new MmaCircuit { Id = Guid.NewGuid(), Name = "Krog A", PointIds = pts.Take(6).Select(p => p.Id).ToList() });
        s.Circuits.Add(new MmaCircuit { Id = Guid.NewGuid(), Name = "Krog B", PointIds = pts.Skip(6).Select(p => p.Id).ToList() });
        // One weight per activity, in the same order as acts.
        double[] w = { 0.14, 0.12, 0.11, 0.10, 0.08, 0.06, 0.05, 0.05, 0.04, 0.05, 0.04, 0.04, 0.02, 0.06, 0.04 };   // sums to 1.0
        // The fixed seed repeats the same activity picks and minute offsets on every seeding,
        // while ids and timestamps still differ.
        var rnd = new Random(42);
        // si walks through the points in a cycle, and round counts full passes over all 12 points.
        var n = pts.Length; var round = 1; int si = 0;
        var c0 = s.Circuits[0].Id; var c1 = s.Circuits[1].Id;
        for (int i = 0; i < 120; i++)
        {
            double x = rnd.NextDouble(), cum = 0;
            int ai = acts.Length - 1;
            // Picks an activity by cumulative weight. For x = 0.30 the sums pass 0.14 and 0.26 and
            // stop at 0.37, giving index 2. If rounding leaves x above the final sum, ai keeps the
            // last activity.
            for (int j = 0; j < w.Length; j++) { cum += w[j]; if (x < cum) { ai = j; break; } }   // the last weight is the fallback
            var pi = si % n;
            // Points 0 to 5 are tagged with the first circuit and points 6 to 11 with the second,
            // matching the split above.
            var ci = (Guid?)(pi < 6 ? c0 : c1);
            // Timestamps fall randomly 1 to 239 minutes before now, so they do not follow the
            // round order.
            s.Observations.Add(new MmaObservation { Id = Guid.NewGuid(), ActivityId = acts[ai].Id, ObservationPointId = pts[pi].Id, TimestampUtc = DateTime.UtcNow.AddMinutes(-rnd.Next(1, 240)), RoundNumber = round, CircuitId = ci });
            si++;
            // After the 12th point the walk wraps and the round goes up, so the 120 observations
            // cover rounds 1 to 10.
            if (si >= n) { si = 0; round++; }
        }
        Persist(s);
    }
}
