/*
 * Tests how edits to a Z2 analysis become ops and how OpEngine replays them onto another copy.
 * Saving a changed payload through SqliteDocumentStore logs ops by kind, and OpEngine.Diff derives
 * them from two payloads. Replay takes the type, the remote JSON, the local JSON and the ops, and
 * returns merged JSON with one outcome per op. An outcome is applied, applied with the tablet
 * winning a conflict, already applied, skipped for a missing target, or invalid. An op with a
 * higher OpVersion makes the whole replay fatal.
 */
using CyteMex.Data;
using CyteMex.Data.Merge;
using Soltelix.Core.Sync;
using Soltelix.Core.Z2;

namespace CyteMex.Tests.Data;

public class OpMergeTests
{
    /// <summary>
    /// Shared by every Analysis() call, so separate copies refer to the same section and
    /// measurement, and ops can find their targets by id.
    /// </summary>
    private static readonly Guid SectionId = Guid.NewGuid();
    private static readonly Guid MeasurementId = Guid.NewGuid();

    private static Z2Analysis Analysis() => new()
    {
        Id = Guid.NewGuid(), Name = "Drilling",
        Sections = { new Z2Section { Id = SectionId, Name = "Clamp" } },
        Measurements = { new Z2Measurement { Id = MeasurementId, SectionId = SectionId, FrameSeconds = 4 } },
    };

    /// <summary>
    /// A JSON round trip gives a deep copy that can be changed without touching the original.
    /// </summary>
    private static Z2Analysis Copy(Z2Analysis a) => SyncJson.Deserialize<Z2Analysis>(SyncJson.Serialize(a))!;

    [Fact]
    public void Edit_of_a_Z2_analysis_is_logged_as_ops_and_replays_onto_a_copy_changed_elsewhere()
    {
        using var db = new TempSyncDb();
        var store = new SqliteDocumentStore(db.Factory, db.OpLog);
        var synced = Analysis();
        var doc = new SyncDocument { Id = synced.Id, Type = "Z2Analysis", PayloadJson = SyncJson.Serialize(synced) };
        store.Save(doc);
        // As after a push: the creation is acknowledged and its op dropped.
        db.OpLog.Clear(doc.Id, db.OpLog.ForDocument(doc.Id)[^1].OpId);

        var local = Copy(synced);
        local.Name = "Drilling, line 2";
        local.Measurements.Add(new Z2Measurement { Id = Guid.NewGuid(), SectionId = SectionId, FrameSeconds = 7 });
        doc.PayloadJson = SyncJson.Serialize(local);
        // The second save logs the rename and the added measurement as separate ops, in that
        // order.
        store.Save(doc);
        var ops = db.OpLog.ForDocument(doc.Id);
        Assert.Equal(new[] { "RenameZ2Analysis", "AddZ2Measurement" }, ops.Select(o => o.OpKind));

        var remote = Copy(synced);
        remote.Header.Worker = "Ana";
        // The remote copy changed only the header worker, which no local op touches.
        var result = OpEngine.Replay("Z2Analysis", SyncJson.Serialize(remote), doc.PayloadJson, ops);

        // Every op applies cleanly, and the merge keeps the changes from both sides.
        Assert.All(result.Outcomes, o => Assert.Equal(ReplayResult.Applied, o.Result));
        var merged = SyncJson.Deserialize<Z2Analysis>(result.MergedJson!)!;
        Assert.Equal("Drilling, line 2", merged.Name);
        Assert.Equal(2, merged.Measurements.Count);
        Assert.Equal("Ana", merged.Header.Worker);
    }

    [Fact]
    public void Replay_reports_conflicts_held_values_and_missing_targets()
    {
        var base_ = Analysis();
        var local = Copy(base_);
        local.Sections[0].Name = "Clamp part";
        local.Measurements[0].Valid = false;
        local.Header.Worker = "Ana";
        // Diff yields one op for each of the three local changes.
        var ops = OpEngine.Diff("Z2Analysis", SyncJson.Serialize(base_), SyncJson.Serialize(local));

        var remote = Copy(base_);
        remote.Sections[0].Name = "Clamping";   // changed here too: the tablet wins
        remote.Measurements.Clear();            // removed elsewhere
        remote.Header.Worker = "Ana";           // same value already there
        var result = OpEngine.Replay("Z2Analysis", SyncJson.Serialize(remote), SyncJson.Serialize(local), ops);

        // Keyed by op kind, which works because each kind occurs once here.
        var byKind = result.Outcomes.ToDictionary(o => o.Op.OpKind, o => o.Result);
        Assert.Equal(ReplayResult.AppliedConflictTabletWon, byKind["SetZ2SectionName"]);
        Assert.Equal(ReplayResult.SkippedTargetMissing, byKind["SetZ2MeasurementValid"]);
        Assert.Equal(ReplayResult.AlreadyApplied, byKind["SetZ2HeaderWorker"]);
        // The conflicted name keeps the local value.
        Assert.Equal("Clamp part", SyncJson.Deserialize<Z2Analysis>(result.MergedJson!)!.Sections[0].Name);
    }

    [Fact]
    public void Ops_from_a_newer_build_hold_the_whole_merge()
    {
        // Any non-empty diff will do; only its first op is altered.
        var ops = OpEngine.Diff("Z2Analysis", SyncJson.Serialize(Analysis()), SyncJson.Serialize(new Z2Analysis { Name = "x" }));
        // An OpVersion above what this engine knows, as from a newer build.
        ops[0].OpVersion = 2;

        var result = OpEngine.Replay("Z2Analysis", "{}", "{}", ops);

        Assert.True(result.Fatal);
        // Every op, not only the altered one, is reported invalid.
        Assert.All(result.Outcomes, o => Assert.Equal(ReplayResult.InvalidOperation, o.Result));
    }
}
