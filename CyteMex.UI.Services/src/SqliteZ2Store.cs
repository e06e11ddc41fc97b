using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyteMex.Data;
using CyteMex.Data.Merge;
using Soltelix.Core;
using Soltelix.Core.Categories;
using Soltelix.Core.Sync;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// <summary>
/// Persistent <see cref="IZ2Store"/> of the Z time studies. Each analysis is a saved
/// <see cref="Z2Analysis"/> (the structured wire format) stored through the standard upload-queued
/// <see cref="IDocumentStore"/> under type
/// <c>"Z2Analysis"</c>, so it syncs to the PC with every other document and shows in Diagnostics.
///
/// Every mutation is a load → edit → save round trip of the whole analysis: Z2 data is small
/// (a few KB per study) and the structured tree does not map onto one normalized SQLite row, and
/// whole-payload save is exactly what the data already is — <see cref="Z2Analysis"/> is self-contained
/// by design. <see cref="ICategoryStore"/>'s catalog is the one source of the three Z2
/// category dimensions. On a shared database <see cref="TryPersist"/> / <see cref="Load"/>
/// keep the merge pair workflow (machine-resolved op replay).
/// </summary>
public sealed class SqliteZ2Store : IZ2Store
{
    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    /// <summary>Document type under which an analysis is stored.</summary>
    public const string AnalysisType = "Z2Analysis";

    /// <summary>
    /// Sync metadata (<c>CreatedUtc</c>, <c>DeviceId</c>, <c>Hash</c>, <c>ChainIndex</c>) of each
    /// analysis as last loaded by this store, weakly keyed by instance — the base for an optimistic
    /// conditional save and for the merge pair workflow.
    /// </summary>
    private readonly ConditionalWeakTable<Z2Analysis, SyncDocument> _loadedFrom = new();

    public SqliteZ2Store(IDocumentStore docs, IDeviceInfo device)
    {
        _docs = docs;
        _device = device;
    }

    // ----- analyses ------------------------------------------------------------------------

    public IReadOnlyList<Z2Analysis> GetAnalyses()
    {
        EnsureSeeded();
        return _docs.GetByType(AnalysisType)
            .Select(d => SyncJson.Deserialize<Z2Analysis>(d.PayloadJson))
            .Where(a => !a.Purged)
            .ToList();
    }

    public Z2Analysis? GetAnalysis(Guid id)
    {
        SyncDocument? doc = _docs.Get(id);
        // No Purged filter here: a purged or soft-deleted analysis can still come back by Id if
        // the document store returns it.
        return doc is null ? null : SyncJson.Deserialize<Z2Analysis>(doc.PayloadJson);
    }

    public void DeleteAnalysis(Guid id) => _docs.SoftDelete(id);

    public IReadOnlyList<Z2Analysis> GetDeletedAnalyses()
    {
        return _docs.GetDeletedByType(AnalysisType)
            .Select(d => SyncJson.Deserialize<Z2Analysis>(d.PayloadJson))
            // Z2Analysis is its own model and does not implement IStudyRecord, so it drops
            // permanently by being marked Purged in its own payload.
            .Where(a => !a.Purged)
            .ToList();
    }

    public void RestoreAnalysis(Guid id) => _docs.Restore(id);

    public void PurgeAnalysis(Guid id)
    {
        // Only soft-deleted documents are searched, so purging an active or unknown Id does
        // nothing; the document stays and is marked Purged in its own payload.
        SyncDocument? doc = _docs.GetDeletedByType(AnalysisType).FirstOrDefault(d => d.Id == id);
        if (doc is null)
        {
            return;
        }

        var analysis = SyncJson.Deserialize<Z2Analysis>(doc.PayloadJson);
        // Purged lives in the payload, so GetAnalyses and GetDeletedAnalyses both filter it out
        // after deserializing, while the document row itself remains.
        analysis.Purged = true;
        doc.PayloadJson = SyncJson.Serialize(analysis);
        _docs.Save(doc);
    }

    public Z2Analysis DuplicateAnalysis(Guid id, bool includeData, string newName)
    {
        // The loaded copy is reidentified in place with a new Id, so the saved result is a new
        // document and the source document is left untouched.
        Z2Analysis source = GetAnalysis(id) ?? throw new InvalidOperationException($"Z2Analysis {id} not found.");
        StudyDuplicator.Reidentify(source, Guid.NewGuid());
        source.Name = newName;
        source.CreatedUtc = DateTime.UtcNow;
        // A duplicate of a purged analysis must not inherit the flag, or it would be hidden from
        // every list as soon as it is saved.
        source.Purged = false;
        if (!includeData)
        {
            source.Measurements.Clear();
            source.Interruptions.Clear();
            source.Header.RecordingDate = source.Header.RecordingStart = source.Header.RecordingEnd = null;
        }

        // This instance was not obtained through Load, so Persist always takes the plain save path
        // for a duplicate.
        Persist(source);
        return source;
    }

    public Z2Analysis CreateAnalysis(string name)
    {
        var analysis = new Z2Analysis { Id = Guid.NewGuid(), Name = name, CreatedUtc = DateTime.UtcNow };
        Persist(analysis);
        return analysis;
    }

    // ----- sections ------------------------------------------------------------------------

    public Z2Section AddSection(Guid analysisId, string name)
    {
        Z2Analysis analysis = Load(analysisId);
        // Order is the current count, so a new section goes last; this stays dense only if the
        // existing orders are already 0..n-1.
        var section = new Z2Section { Id = Guid.NewGuid(), Name = name, Order = analysis.Sections.Count };
        analysis.Sections.Add(section);
        Persist(analysis);
        return section;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Removes the section's own study-tree rows — its measurements and its study-scoped parameters — and
    /// compacts the survivors' Order so the sequence stays dense (0..n-1).
    /// </remarks>
    public void DeleteSection(Guid analysisId, Guid sectionId)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.Sections.RemoveAll(s => s.Id == sectionId);
        analysis.Measurements.RemoveAll(m => m.SectionId == sectionId);
        // A column is owned exactly once — remove the study-scoped parameter
        // owned by this section (and the value columns on its measurements).
        Z2Parameters.RemoveSectionParameters(analysis, sectionId);
        // Compact the surviving sections' Order so the on-disk sequence stays
        // dense.
        List<Z2Section> survivors = analysis.Sections.OrderBy(s => s.Order).ToList();
        for (var i = 0; i < survivors.Count; i++)
        {
            survivors[i].Order = i;
        }

        Persist(analysis);
    }

    public void SetSectionTag(Guid analysisId, Guid sectionId, CategoryDimension dim, Guid? categoryId)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Section section = analysis.Sections.First(s => s.Id == sectionId);
        section.CategoryTags[dim] = categoryId;
        Persist(analysis);
    }

    public void UpdateSection(Guid analysisId, Guid sectionId, string name, string measurementPoint, double defaultQuantity)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Section section = analysis.Sections.First(s => s.Id == sectionId);
        section.Name = name;
        section.MeasurementPoint = measurementPoint;
        section.DefaultQuantity = defaultQuantity;
        Persist(analysis);
    }

    public void SetSectionOrder(Guid analysisId, IReadOnlyList<Guid> orderedSectionIds)
    {
        Z2Analysis analysis = Load(analysisId);
        // Positions come from the list index; Ids not found are skipped, and sections missing from
        // the list keep their old Order, so duplicate Order values can result.
        for (var i = 0; i < orderedSectionIds.Count; i++)
        {
            Z2Section? section = analysis.Sections.FirstOrDefault(x => x.Id == orderedSectionIds[i]);
            if (section is not null)
            {
                section.Order = i;
            }
        }

        Persist(analysis);
    }

    public void SetSectionDefaults(Guid analysisId, Guid sectionId, int defaultRating, double defaultQuantity)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Section section = analysis.Sections.First(s => s.Id == sectionId);
        section.DefaultRating = defaultRating;
        section.DefaultQuantity = defaultQuantity;
        Persist(analysis);
    }

    public void SetSectionTargetEpsilon(Guid analysisId, Guid sectionId, double targetPercent)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.Sections.First(s => s.Id == sectionId).TargetEpsilon = targetPercent;
        Persist(analysis);
    }

    // ----- parameters ---------------------------------------------------------------------

    public Z2Parameter AddParameter(Guid analysisId, Guid sectionId, string name, string symbol, string unit,
        double defaultValue)
    {
        Z2Analysis analysis = Load(analysisId);
        // An unknown section yields an unsaved parameter with Guid.Empty rather than an exception,
        // so callers can detect that nothing was stored.
        if (analysis.Sections.All(s => s.Id != sectionId))
        {
            // Nothing is saved, so Id stays Guid.Empty — the "retry to get a persistable handle"
            // signal (see IZ2Store.AddParameter).
            return new Z2Parameter
            {
                Id = Guid.Empty, SectionId = sectionId, Name = name,
                Symbol = Z2ParameterSymbols.Normalize(symbol), Unit = unit, Default = defaultValue,
            };
        }

        var parameter = new Z2Parameter
        {
            Id = Guid.NewGuid(), SectionId = sectionId, Name = name,
            Symbol = Z2ParameterSymbols.Normalize(symbol), Unit = unit, Default = defaultValue,
        };
        analysis.Parameters.Add(parameter);
        Persist(analysis);
        return parameter;
    }

    public void UpdateParameter(Guid analysisId, Guid parameterId, string name, string symbol, string unit,
        double defaultValue)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Parameter parameter = analysis.Parameters.First(p => p.Id == parameterId);
        parameter.Name = name;
        parameter.Symbol = Z2ParameterSymbols.Normalize(symbol);
        parameter.Unit = unit;
        parameter.Default = defaultValue;
        Persist(analysis);
    }

    public void RemoveParameter(Guid analysisId, Guid parameterId)
    {
        Z2Analysis analysis = Load(analysisId);
        // The save is skipped when RemoveParameter reports nothing removed, avoiding a needless
        // write and sync upload.
        if (Z2Parameters.RemoveParameter(analysis, parameterId))
        {
            Persist(analysis);
        }
    }

    public void SetMeasurementParameterValue(Guid analysisId, Guid measurementId, Guid parameterId,
        double? value)
    {
        Z2Analysis analysis = Load(analysisId);
        // A value for an unknown parameter is ignored without saving, so ParameterValues never
        // gains a key with no owning parameter.
        if (analysis.Parameters.All(p => p.Id != parameterId))
        {
            return;
        }

        Z2Measurement measurement = analysis.Measurements.First(m => m.Id == measurementId);
        // Null clears the value rather than storing a null, so a missing key means no value.
        if (value is { } v)
        {
            measurement.ParameterValues[parameterId] = v;
        }
        else
        {
            measurement.ParameterValues.Remove(parameterId);
        }

        Persist(analysis);
    }

    public void ClearRecording(Guid analysisId)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.Measurements.Clear();
        analysis.Interruptions.Clear();
        Persist(analysis);
    }

    // ----- measurements --------------------------------------------------------------------

    public Z2Measurement AddMeasurement(Guid analysisId, Guid sectionId, int cycleNumber, double frameSeconds,
        int performance, double quantity, IReadOnlyDictionary<Guid, double>? parameterValues = null)
    {
        var measurement = new Z2Measurement
        {
            Id = Guid.NewGuid(), SectionId = sectionId, CycleNumber = cycleNumber,
            FrameSeconds = frameSeconds, Performance = performance, Quantity = quantity,
        };

        if (parameterValues is not null)
        {
            foreach (KeyValuePair<Guid, double> pair in parameterValues)
            {
                measurement.ParameterValues[pair.Key] = pair.Value;
            }
        }

        // A reading must not be lost to a concurrent workstation's write: retry the
        // load → add → conditional-save round once on a lost race, and make one last conditional
        // attempt if both attempts lost, so a reading is never silently overwritten.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Each attempt reloads, because TryPersist consumes the tracking entry and a failed
            // conditional save means the stored document moved on; re-adding to a stale copy would
            // overwrite the other writer's change.
            Z2Analysis analysis = Load(analysisId);
            analysis.Measurements.Add(measurement);
            // Passing the AddMeasurement op lets the store replay this add onto a concurrently
            // saved version instead of rejecting it outright.
            if (TryPersist(analysis, new[] { Z2Ops.AddMeasurementOp(measurement) }))
            {
                return measurement;
            }
        }

        // After two lost races the reading is added to a fresh load and saved once more; losing
        // that race to another writer's change throws instead of overwriting it.
        Z2Analysis fallback = Load(analysisId);
        fallback.Measurements.Add(measurement);
        Persist(fallback);
        return measurement;
    }

    public void UpdateMeasurement(Guid analysisId, Guid measurementId, Guid sectionId, int cycleNumber,
        double frameSeconds, int performance, double quantity)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Measurement measurement = analysis.Measurements.First(m => m.Id == measurementId);
        measurement.SectionId = sectionId;
        measurement.CycleNumber = cycleNumber;
        measurement.FrameSeconds = frameSeconds;
        measurement.Performance = performance;
        measurement.Quantity = quantity;
        Persist(analysis);
    }

    public void DeleteMeasurement(Guid analysisId, Guid measurementId)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.Measurements.RemoveAll(m => m.Id == measurementId);
        // Any interruption overlapping that cycle stays in the analysis — deliberately not
        // cascade-deleted.
        Persist(analysis);
    }

    public void SetMeasurementValidity(Guid analysisId, Guid measurementId, bool valid, bool useForEpsilon)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Measurement measurement = analysis.Measurements.First(m => m.Id == measurementId);
        measurement.Valid = valid;
        measurement.UseForEpsilon = useForEpsilon;
        Persist(analysis);
    }

    /// <inheritdoc />
    /// <remarks>
    /// One load → mark → persist round trip for the bulk "measurement cleaning" pass — every reading in
    /// <paramref name="sectionId"/> with <see cref="Z2Reading.WorkingSeconds"/> outside the gate is
    /// marked invalid and the analysis saved once; nothing is saved when no reading falls outside.
    /// </remarks>
    public void InvalidateReadingsOutsideBand(Guid analysisId, Guid sectionId, double minSeconds, double maxSeconds)
    {
        Z2Analysis analysis = Load(analysisId);
        // Bounds are exclusive: a reading exactly at minSeconds or maxSeconds stays valid.
        var outside = Z2Statistics.SectionReadingSeries(analysis, sectionId)
            .Where(r => r.WorkingSeconds < minSeconds || r.WorkingSeconds > maxSeconds)
            .Select(r => r.MeasurementId)
            .ToHashSet();
        // Returning early saves nothing, so a pass that finds no outliers creates no new document
        // version.
        if (outside.Count == 0)
        {
            return;
        }

        // Readings are only ever marked invalid here; readings already invalid or inside the band
        // are not set back to valid.
        foreach (Z2Measurement measurement in analysis.Measurements.Where(m => outside.Contains(m.Id)))
        {
            measurement.Valid = false;
        }

        Persist(analysis);
    }

    public void SetAllowances(Guid analysisId, double recoveryPercent, double personalPercent, double otherSeconds,
        double setupSeconds)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.RecoveryAllowancePercent = recoveryPercent;
        analysis.PersonalAllowancePercent = personalPercent;
        analysis.OtherAllowancesSeconds = otherSeconds;
        analysis.SetupTimeSeconds = setupSeconds;
        Persist(analysis);
    }

    // ----- header parameters --------------------------------------------------------------

    public void SetHeader(Guid analysisId, Z2Header header)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.Header = header;
        Persist(analysis);
    }

    // ----- interruptions -------------------------------------------------------------------

    public Z2Interruption AddInterruption(Guid analysisId, double startSeconds, double stopSeconds,
        string description, bool counted)
    {
        Z2Analysis analysis = Load(analysisId);
        var interruption = new Z2Interruption
        {
            Id = Guid.NewGuid(), StartSeconds = startSeconds, StopSeconds = stopSeconds,
            Description = description, Counted = counted,
        };
        analysis.Interruptions.Add(interruption);
        Persist(analysis);
        return interruption;
    }

    public void UpdateInterruption(Guid analysisId, Guid interruptionId, double startSeconds, double stopSeconds,
        string description, bool counted)
    {
        Z2Analysis analysis = Load(analysisId);
        Z2Interruption interruption = analysis.Interruptions.First(i => i.Id == interruptionId);
        interruption.StartSeconds = startSeconds;
        interruption.StopSeconds = stopSeconds;
        interruption.Description = description;
        interruption.Counted = counted;
        Persist(analysis);
    }

    public void DeleteInterruption(Guid analysisId, Guid interruptionId)
    {
        Z2Analysis analysis = Load(analysisId);
        analysis.Interruptions.RemoveAll(i => i.Id == interruptionId);
        Persist(analysis);
    }

    // ----- internals -----------------------------------------------------------------------

    /// <summary>
    /// Loads the analysis behind its <see cref="SyncDocument"/> and remembers that sync metadata
    /// (weakly keyed by the returned instance), so the follow-up <see cref="TryPersist"/> can save
    /// conditionally against it.
    /// </summary>
    private Z2Analysis Load(Guid id)
    {
        SyncDocument doc = _docs.Get(id) ?? throw new InvalidOperationException($"Z2Analysis {id} not found.");
        Z2Analysis analysis = SyncJson.Deserialize<Z2Analysis>(doc.PayloadJson);
        // AddOrUpdate replaces any earlier entry, and the table is keyed by this new instance
        // only, so only the returned object can be saved conditionally.
        _loadedFrom.AddOrUpdate(analysis, doc);
        return analysis;
    }

    /// <summary>
    /// Compare-and-swap save of <paramref name="analysis"/> against the metadata last loaded by
    /// <see cref="Load"/>: the write-back goes through
    /// <see cref="IDocumentStore.TrySave(SyncDocument, SyncDocument, IReadOnlyList{OpRecord})"/>
    /// (store-level pair merge), passing its <paramref name="ops"/> when the work maps onto a
    /// machine-resolved operation. <c>false</c> when nothing was loaded for this instance or the
    /// conditional save did not succeed; the tracking entry is consumed either way so a further
    /// write has to <see cref="Load"/> again.
    /// </summary>
    private bool TryPersist(Z2Analysis analysis, IReadOnlyList<OpRecord>? ops)
    {
        // No tracking entry means this instance did not come from Load (a new or duplicated
        // analysis, or one already persisted), so there is no base to compare against and the
        // caller must fall back.
        if (!_loadedFrom.TryGetValue(analysis, out SyncDocument? expected))
        {
            return false;
        }

        // The entry is removed before saving, whether the save wins or not, so a second TryPersist
        // on the same instance returns false instead of comparing against outdated metadata.
        _loadedFrom.Remove(analysis);
        return _docs.TrySave(
            new SyncDocument
            {
                Id = analysis.Id,
                Type = AnalysisType,
                PayloadJson = SyncJson.Serialize(analysis),
                DeviceId = _device.DeviceId,
                CreatedUtc = expected.CreatedUtc,
            },
            expected,
            ops);
    }

    private void Persist(Z2Analysis analysis, IReadOnlyList<OpRecord>? ops = null)
    {
        // Every edit first tries the conditional save; only when that is not possible (the instance
        // was not loaded) or was lost to a write that left the loaded payload as it was (a sync
        // stamp) does it fall back to a plain save of the whole payload. Losing to another
        // writer's change throws.
        _loadedFrom.TryGetValue(analysis, out SyncDocument? loaded);
        if (TryPersist(analysis, ops))
        {
            return;
        }

        if (loaded is not null && _docs.Get(analysis.Id)?.PayloadJson != loaded.PayloadJson)
        {
            throw new InvalidOperationException($"Z2Analysis {analysis.Id} was changed by another writer; reload and retry.");
        }

        string payload = SyncJson.Serialize(analysis);
        // The stored CreatedUtc wins over the payload's, so an existing document keeps its
        // creation time; only a brand-new analysis takes analysis.CreatedUtc.
        SyncDocument? existing = _docs.Get(analysis.Id);
        _docs.Save(new SyncDocument
        {
            Id = analysis.Id,
            Type = AnalysisType,
            PayloadJson = payload,
            DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? analysis.CreatedUtc,
        });
    }

    /// <summary>
    /// First run: no <c>Z2Analysis</c> documents exist yet, so the store creates one "Demo Z2
    /// analiza" with the three seed sections (Prijemanje→MH, Montaža→MN, Odlaganje→—) resolved
    /// from the Z2 catalog, two cycles of timed readings, and one counted interruption.
    /// </summary>
    private void EnsureSeeded()
    {
        // Seeding runs only when no document of this type exists at all, so deleting or purging
        // every analysis does not bring the demo back.
        if (_docs.GetByType(AnalysisType).Count > 0 || _docs.GetDeletedByType(AnalysisType).Any())
        {
            return;
        }

        IReadOnlyList<Category> z2Lines = new SqliteCategoryStore(_docs, _device).GetCatalog().Values(CategoryDimension.M);
        // A missing catalog code gives a null tag rather than failing, so seeding still works with
        // an incomplete catalog.
        Guid? ByCode(IReadOnlyList<Category> cats, string code) =>
            cats.FirstOrDefault(l => l.Code == code)?.Id;

        var prijemanje = new Z2Section
        {
            Id = Guid.NewGuid(), Name = "Prijemanje", MeasurementPoint = "MP-01", DefaultQuantity = 1,
            CategoryTags = new Dictionary<CategoryDimension, Guid?> { [CategoryDimension.M] = ByCode(z2Lines, "MH") },
        };
        var montaza = new Z2Section
        {
            Id = Guid.NewGuid(), Name = "Montaža", MeasurementPoint = "MP-02", DefaultQuantity = 1,
            CategoryTags = new Dictionary<CategoryDimension, Guid?> { [CategoryDimension.M] = ByCode(z2Lines, "MN") },
        };
        var odlaganje = new Z2Section
        {
            Id = Guid.NewGuid(), Name = "Odlaganje", MeasurementPoint = "MP-03", DefaultQuantity = 1,
            CategoryTags = new Dictionary<CategoryDimension, Guid?>(),
        };

        // FrameSeconds look like cumulative times within the recording, e.g. cycle 1 runs 10, 25,
        // 40 and cycle 2 runs 60, 80, 100.
        var measurements = new List<Z2Measurement>
        {
            new() { Id = Guid.NewGuid(), SectionId = prijemanje.Id, CycleNumber = 1, FrameSeconds = 10.0, Performance = 100, Quantity = 1 },
            new() { Id = Guid.NewGuid(), SectionId = montaza.Id, CycleNumber = 1, FrameSeconds = 25.0, Performance = 105, Quantity = 1 },
            new() { Id = Guid.NewGuid(), SectionId = odlaganje.Id, CycleNumber = 1, FrameSeconds = 40.0, Performance = 95, Quantity = 1 },
            new() { Id = Guid.NewGuid(), SectionId = prijemanje.Id, CycleNumber = 2, FrameSeconds = 60.0, Performance = 100, Quantity = 1 },
            new() { Id = Guid.NewGuid(), SectionId = montaza.Id, CycleNumber = 2, FrameSeconds = 80.0, Performance = 110, Quantity = 1 },
            new() { Id = Guid.NewGuid(), SectionId = odlaganje.Id, CycleNumber = 2, FrameSeconds = 100.0, Performance = 100, Quantity = 1 },
        };

        var interruptions = new List<Z2Interruption>
        {
            new() { Id = Guid.NewGuid(), StartSeconds = 45, StopSeconds = 50, Description = "Čakanje na material", Counted = true },
        };

        var analysis = new Z2Analysis
        {
            Id = Guid.NewGuid(),
            Name = "Demo Z2 analiza",
            CreatedUtc = DateTime.UtcNow.AddHours(-2),
            Sections = [prijemanje, montaza, odlaganje],
            Measurements = measurements,
            Interruptions = interruptions,
        };

        Persist(analysis);
    }
}

/// <summary>
/// Forwards to <c>Soltelix.Core.Sync.SyncJson</c>, so Z2 payloads match the existing
/// sync-document payload format.
/// </summary>
internal static class SyncJson
{
    public static string Serialize<T>(T value) => Soltelix.Core.Sync.SyncJson.Serialize(value);

    public static T Deserialize<T>(string json) => Soltelix.Core.Sync.SyncJson.Deserialize<T>(json);
}
