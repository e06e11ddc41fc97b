/*
 * Stores at most one recording checkpoint per analysis as JSON in a database table through EF
 * Core, keyed by the analysis id held in DocumentId. Each method creates its own short-lived
 * context from the factory, so calls share no tracked state. Load returns a checkpoint only when
 * the stored JSON deserializes and carries the same AnalysisId; otherwise it deletes the row. Save
 * inserts or overwrites the row.
 */
using System;
using System.Linq;
using System.Text.Json;
using CyteMex.Data;
using Microsoft.EntityFrameworkCore;

namespace CyteMex.UI.Services;

public sealed class SqliteZ2CheckpointStore : IZ2CheckpointStore
{
    private readonly IDbContextFactory<SyncDbContext> _dbFactory;

    public SqliteZ2CheckpointStore(IDbContextFactory<SyncDbContext> factory)
    {
        _dbFactory = factory;
    }

    public Z2RecordingCheckpoint? Load(Guid analysisId)
    {
        using var db = _dbFactory.CreateDbContext();
        var entry = db.RecordingCheckpoints.FirstOrDefault(x => x.DocumentId == analysisId);
        if (entry is null)
        {
            // R7: no persisted checkpoint for this analysis.
            return null;
        }

        Z2RecordingCheckpoint? cp = null;
        try
        {
            cp = JsonSerializer.Deserialize<Z2RecordingCheckpoint>(entry.StateJson);
        }
        catch (JsonException)
        {
            // R7: corrupt/unreadable state — treat as no resume + clear.
        }

        // A row stored under id A whose JSON holds AnalysisId B fails this check, so it is deleted
        // and null is returned. A JSON literal null takes the same path.
        if (cp is not null && cp.AnalysisId == analysisId)
        {
            return cp;
        }

        // R2/R7: a mismatched / unreadable checkpoint is cleared.
        db.RecordingCheckpoints.Remove(entry);
        db.SaveChanges();
        return null;
    }

    public void Save(Z2RecordingCheckpoint checkpoint)
    {
        using var db = _dbFactory.CreateDbContext();
        // Looking up first makes Save an upsert, so a second Save for the same id replaces
        // StateJson instead of adding a row.
        var entry = db.RecordingCheckpoints.FirstOrDefault(x => x.DocumentId == checkpoint.AnalysisId);
        if (entry is null)
        {
            entry = new RecordingCheckpointEntry { DocumentId = checkpoint.AnalysisId };
            db.RecordingCheckpoints.Add(entry);
        }

        entry.StateJson = JsonSerializer.Serialize(checkpoint);
        entry.SavedUtc = DateTime.UtcNow;
        db.SaveChanges();
    }

    public void Clear(Guid analysisId)
    {
        using var db = _dbFactory.CreateDbContext();
        var entry = db.RecordingCheckpoints.FirstOrDefault(x => x.DocumentId == analysisId);
        // Clearing an id with no row returns without calling SaveChanges.
        if (entry is null) return;

        db.RecordingCheckpoints.Remove(entry);
        db.SaveChanges();
    }
}
