// KIM assessments kept as SyncDocuments, so they survive a restart and
// travel to a co-equal device like any other study.
//
// The whole assessment is one document and replicates whole.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Soltelix.Core;
using Soltelix.Core.Kim;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

public sealed class SqliteKimStore : IKimStore
{
    public const string AssessmentType = "KimAssessment";

    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    public SqliteKimStore(IDocumentStore docs, IDeviceInfo device)
    {
        _docs = docs;
        _device = device;
    }

    /// <summary>
    /// Unreadable and purged payloads are dropped. The result is newest first.
    /// </summary>
    public IReadOnlyList<KimAssessment> GetAssessments()
        => _docs.GetByType(AssessmentType)
            .Select(TryRead)
            .OfType<KimAssessment>()
            .Where(a => !a.Purged)
            .OrderByDescending(a => a.CreatedUtc)
            .ToList();

    /// <summary>A purged assessment is a tombstone in disguise — excluded
    /// here exactly like the hidden ones.</summary>
    public KimAssessment? GetAssessment(Guid id)
    {
        var doc = _docs.Get(id);
        // The type check returns null for an id that belongs to another kind of document.
        return doc?.Type == AssessmentType && TryRead(doc) is { Purged: false } a ? a : null;
    }

    public KimAssessment CreateAssessment(string name)
    {
        var assessment = new KimAssessment { Id = Guid.NewGuid(), Name = name, CreatedUtc = DateTime.UtcNow };
        Save(assessment);
        return assessment;
    }

    public void Save(KimAssessment assessment)
    {
        // An identical serialized payload is not written again, so DeviceId and the stored row
        // stay as they were.
        var existing = _docs.Get(assessment.Id);
        var json = SyncJson.Serialize(assessment);

        // An identical payload is not written again.
        if (existing is not null && existing.PayloadJson == json) return;

        _docs.Save(new SyncDocument
        {
            Id = assessment.Id,
            Type = AssessmentType,
            PayloadJson = json,
            DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? assessment.CreatedUtc,
        });
    }

    // Soft-deleted assessments stay in the document store, reported only by
    // GetDeletedAssessments. Purge is the irreversible step.
    public void DeleteAssessment(Guid id) => _docs.SoftDelete(id);

    public IReadOnlyList<KimAssessment> GetDeletedAssessments()
        => _docs.GetDeletedByType(AssessmentType)
            .Select(TryRead)
            .OfType<KimAssessment>()
            .Where(a => !a.Purged)
            .ToList();

    public void RestoreAssessment(Guid id) => _docs.Restore(id);

    public void PurgeAssessment(Guid id)
    {
        // Only a soft-deleted assessment can be purged. Live or unknown ids and unreadable
        // payloads are ignored.
        var doc = _docs.GetDeletedByType(AssessmentType).FirstOrDefault(d => d.Id == id);
        if (doc is null) return;
        if (TryRead(doc) is not { } assessment) return;

        assessment.Purged = true;
        doc.PayloadJson = SyncJson.Serialize(assessment);
        // The same document is saved back with Purged set, keeping its Type, DeviceId and
        // CreatedUtc. It then drops out of both the live and the deleted lists.
        _docs.Save(doc);
    }

    public KimAssessment DuplicateAssessment(Guid id, bool includeData, string newName)
    {
        // The source must be live and not purged; otherwise this throws.
        var duplicate = GetAssessment(id)
            ?? throw new System.InvalidOperationException($"KimAssessment {id} not found.");
        StudyDuplicator.Reidentify(duplicate, Guid.NewGuid());

        duplicate.Name = newName;
        duplicate.CreatedUtc = DateTime.UtcNow;
        // A duplicate is never a tombstone, whatever the source was.
        duplicate.Purged = false;
        // Data is cleared only when includeData is false.
        if (!includeData) StudyDuplicator.ClearData(duplicate);

        Save(duplicate);
        return duplicate;
    }

    private static KimAssessment? TryRead(SyncDocument doc)
    {
        KimAssessment? assessment;
        try
        {
            assessment = SyncJson.Deserialize<KimAssessment>(doc.PayloadJson);
        }
        catch (JsonException)
        {
            return null; // one corrupt record must not sink the whole bench
        }

        // A payload of literal null deserializes to null and is skipped.
        if (assessment is null) return null;
        assessment = KimNormalizer.Normalize(assessment);
        // Set after normalizing, so the document id overrides any id carried in the payload.
        assessment.Id = doc.Id; // the document id is the identity of record
        return assessment;
    }
}
