/*
 * Turns two serialised MMA study documents into field-level operation records, and replays such
 * records onto a server copy of the study. Diff deserialises both versions and compares study
 * scalars. It then compares activities, observation points, observations and circuits matched by
 * Id, and stamps every record with one batch Guid. Replay deserialises the server document,
 * applies each record in list order through Apply, which mutates that study in place, and
 * reserialises the result. At module load the class registers itself with the op engine under
 * "MmaStudy".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Soltelix.Core.Categories;
using Soltelix.Core.Mma;
using CyteMex.Data;

namespace CyteMex.Data.Merge;

/// <summary>Operation diff and field-level replay for an MMA (man-machine analysis) study.</summary>
public sealed class MmaOps : IAggregateOps
{
    /// <summary>
    /// A module initializer runs before other code in the assembly uses the module, so the engine
    /// can find this handler under "MmaStudy" on its first Diff or Replay.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => OpEngine.Register("MmaStudy", new MmaOps());

    public string NameOf(string json) => OpHelpers.DJ<MmaStudy>(json).Name;

    public IReadOnlyList<OpRecord> Diff(string oldJson, string newJson)
    {
        var o = OpHelpers.DJ<MmaStudy>(oldJson);
        var n = OpHelpers.DJ<MmaStudy>(newJson);
        var ops = new List<OpRecord>();
        // Every record from this one diff shares this batch id, tying them together as a single
        // edit.
        var b = Guid.NewGuid();

        OpHelpers.DiffScalar(ops, b, "RenameStudy", null, null, o.Name, n.Name);
        OpHelpers.DiffScalar(ops, b, "SetStudyPurged", null, null, o.Purged, n.Purged);
        OpHelpers.DiffScalar(ops, b, "SetStudyConfidence", null, null, o.Confidence, n.Confidence);
        OpHelpers.DiffScalar(ops, b, "SetStudyRecordingMode", null, null, o.RecordingMode, n.RecordingMode);
        OpHelpers.DiffScalar(ops, b, "SetStudyAutoAdvance", null, null, o.AutoAdvance, n.AutoAdvance);

        // For each activity matched by Id in both versions, the callback emits rename, category
        // and per-dimension tag ops that target the new activity's Id.
        OpHelpers.DiffList(ops, b, "AddMmaActivity", "RemoveMmaActivity", null, o.Activities, n.Activities, a => a.Id,
            (oa, na) =>
            {
                OpHelpers.DiffScalar(ops, b, "RenameMmaActivity", na.Id, null, oa.Name, na.Name);
                OpHelpers.DiffScalar(ops, b, "SetMmaActivityCategory", na.Id, null, oa.Category, na.Category);
                // Each dimension is encoded as a Guid in the parent-target slot so ApplyTag can
                // decode it. A dimension missing on one side compares as null through
                // GetValueOrDefault.
                foreach (var dim in OpDims.AllDims(oa.CategoryTags, na.CategoryTags))
                    OpHelpers.DiffScalar(ops, b, "SetMmaActivityTag", na.Id, OpDims.DimGuid(dim),
                        oa.CategoryTags.GetValueOrDefault(dim), na.CategoryTags.GetValueOrDefault(dim));
            });

        OpHelpers.DiffList(ops, b, "AddObservationPoint", "RemoveObservationPoint", null, o.Points, n.Points, p => p.Id,
            (op_, np) => OpHelpers.DiffScalar(ops, b, "RenameObservationPoint", np.Id, null, op_.Name, np.Name));

        // Observations carry no field-level ops here, so only their adds and removes are recorded.
        OpHelpers.DiffList(ops, b, "AddObservation", "RemoveObservation", null, o.Observations, n.Observations, x => x.Id,
            (_, _) => { });

        OpHelpers.DiffList(ops, b, "AddCircuit", "RemoveCircuit", null, o.Circuits, n.Circuits, c => c.Id,
            (oc, nc) =>
            {
                OpHelpers.DiffScalar(ops, b, "RenameCircuit", nc.Id, null, oc.Name, nc.Name);
                // The point-id list is compared as one value, so any reordering or membership
                // change yields a single op carrying the whole list.
                OpHelpers.DiffScalar(ops, b, "SetCircuitPoints", nc.Id, null, oc.PointIds, nc.PointIds);
            });

        return ops;
    }

    public MergeResult Replay(string? serverJson, string localJson, IReadOnlyList<OpRecord> ops)
    {
        // Records are applied to the server document; localJson is not read in this method.
        var study = OpHelpers.DJ<MmaStudy>(serverJson!);
        var outcomes = new List<OpOutcome>();
        // List order matters. If an AddMmaActivity for id X came after a RenameMmaActivity for X,
        // the rename would find no activity and yield a Missing outcome.
        foreach (var op in ops) outcomes.Add(Apply(study, op));
        return new MergeResult(OpHelpers.J(study), outcomes, false);
    }

    /// <summary>
    /// Child edits look up their target in the study's current state, so a target removed earlier
    /// in the list gives a Missing outcome instead of an exception. An unrecognised kind yields
    /// InvalidOperation with the kind in the message.
    /// </summary>
    private static OpOutcome Apply(MmaStudy s, OpRecord op) => op.OpKind switch
    {
        "RenameStudy" => OpHelpers.ApplyScalar<string>(op, s.Name, v => s.Name = v),
        "SetStudyPurged" => OpHelpers.ApplyScalar<bool>(op, s.Purged, v => s.Purged = v),
        "SetStudyConfidence" => OpHelpers.ApplyScalar(op, s.Confidence, v => s.Confidence = v),
        "SetStudyRecordingMode" => OpHelpers.ApplyScalar(op, s.RecordingMode, v => s.RecordingMode = v),
        "SetStudyAutoAdvance" => OpHelpers.ApplyScalar<bool>(op, s.AutoAdvance, v => s.AutoAdvance = v),
        "AddMmaActivity" => OpHelpers.ApplyAdd(op, s.Activities, a => a.Id),
        "RemoveMmaActivity" => OpHelpers.ApplyRemove(op, s.Activities, a => a.Id),
        "RenameMmaActivity" => s.Activities.FirstOrDefault(a => a.Id == op.TargetId) is { } ma1
            ? OpHelpers.ApplyScalar<string>(op, ma1.Name, v => ma1.Name = v) : OpHelpers.Missing(op),
        "SetMmaActivityCategory" => s.Activities.FirstOrDefault(a => a.Id == op.TargetId) is { } ma2
            ? OpHelpers.ApplyScalar<string>(op, ma2.Category, v => ma2.Category = v) : OpHelpers.Missing(op),
        "SetMmaActivityTag" => s.Activities.FirstOrDefault(a => a.Id == op.TargetId) is { } ma3
            ? ApplyTag(op, ma3.CategoryTags) : OpHelpers.Missing(op),

        "AddObservationPoint" => OpHelpers.ApplyAdd(op, s.Points, p => p.Id),
        "RemoveObservationPoint" => OpHelpers.ApplyRemove(op, s.Points, p => p.Id),
        "RenameObservationPoint" => s.Points.FirstOrDefault(p => p.Id == op.TargetId) is { } p1
            ? OpHelpers.ApplyScalar<string>(op, p1.Name, v => p1.Name = v) : OpHelpers.Missing(op),

        "AddObservation" => OpHelpers.ApplyAdd(op, s.Observations, x => x.Id),
        "RemoveObservation" => OpHelpers.ApplyRemove(op, s.Observations, x => x.Id),

        "AddCircuit" => OpHelpers.ApplyAdd(op, s.Circuits, c => c.Id),
        "RemoveCircuit" => OpHelpers.ApplyRemove(op, s.Circuits, c => c.Id),
        "RenameCircuit" => s.Circuits.FirstOrDefault(c => c.Id == op.TargetId) is { } c1
            ? OpHelpers.ApplyScalar<string>(op, c1.Name, v => c1.Name = v) : OpHelpers.Missing(op),
        "SetCircuitPoints" => s.Circuits.FirstOrDefault(c => c.Id == op.TargetId) is { } c2
            ? OpHelpers.ApplyScalar<List<Guid>>(op, c2.PointIds, v => c2.PointIds = v) : OpHelpers.Missing(op),

        _ => new OpOutcome(op, ReplayResult.InvalidOperation, "unknown kind " + op.OpKind),
    };

    private static OpOutcome ApplyTag(OpRecord op, Dictionary<CategoryDimension, Guid?> tags)
    {
        // The dimension is decoded from ParentTargetId. The current value reads as null when the
        // key is absent, and the setter adds the key or overwrites it.
        var dim = OpDims.GuidDim(op.ParentTargetId!.Value);
        return OpHelpers.ApplyScalar<Guid?>(op, tags.GetValueOrDefault(dim), v => tags[dim] = v);
    }
}
