/*
 * Turns two JSON snapshots of an SddAnalysis into a flat list of field-level operation records,
 * and replays such records onto another snapshot. Diff deserializes both sides and walks the
 * analysis scalars, then its activities, then its systems, with each system's captured and deleted
 * events nested inside. Every record from one call is tagged with the same batch Guid. Replay
 * deserializes the server snapshot and applies the records in list order through Apply, which
 * switches on the kind string and finds the target by Id before setting the value. The kind
 * strings and the meaning of the target and parent slots must stay identical between Diff and
 * Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;

namespace CyteMex.Data.Merge;

/// <summary>Field diff/replay for <see cref="SddAnalysis"/>.</summary>
public sealed class SddOps : IAggregateOps
{
    /// <summary>
    /// Runs when the module loads, so the engine finds these ops under the key "SddAnalysis"
    /// without any explicit setup call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => OpEngine.Register(nameof(SddAnalysis), new SddOps());

    /// <summary>
    /// Deserializes the whole analysis only to read its Name.
    /// </summary>
    public string NameOf(string json) =>
        OpHelpers.DJ<SddAnalysis>(json).Name;

    public IReadOnlyList<OpRecord> Diff(string oldJson, string newJson)
    {
        SddAnalysis oa = OpHelpers.DJ<SddAnalysis>(oldJson), na = OpHelpers.DJ<SddAnalysis>(newJson);
        var ops = new List<OpRecord>();
        // One batch Guid ties together every record produced by this call, and a fresh value is
        // drawn on each Diff.
        var b = Guid.NewGuid();
        // Analysis-level records carry no target or parent id, because the root object is the only
        // candidate, and Apply sets these fields directly on it.
        OpHelpers.DiffScalar(ops, b, "RenameAnalysis", null, null, oa.Name, na.Name);
        OpHelpers.DiffScalar(ops, b, "SetAnalysisExternalRef", null, null, oa.ExternalRef, na.ExternalRef);
        OpHelpers.DiffScalar(ops, b, "SetAnalysisPurged", null, null, oa.Purged, na.Purged);
        // Activities are keyed by Id. The lambda compares an old and a new activity field by
        // field, and each record names the activity through ne.Id.
        OpHelpers.DiffList(ops, b, "AddSddActivity", "RemoveSddActivity", null, oa.Activities, na.Activities, a => a.Id,
            (oe, ne) =>
            {
                OpHelpers.DiffScalar(ops, b, "RenameSddActivity", ne.Id, null, oe.Name, ne.Name);
                OpHelpers.DiffScalar(ops, b, "SetSddActivityScope", ne.Id, null, oe.SystemId, ne.SystemId);
                // Dimensions are taken from both maps, so a dimension that exists on one side only
                // is compared against GetValueOrDefault's default. The dimension itself travels as
                // a Guid in the parent slot, and Apply converts it back with GuidDim.
                foreach (var dim in OpDims.AllDims(oe.CategoryTags, ne.CategoryTags))
                    OpHelpers.DiffScalar(ops, b, "SetSddActivityTag", ne.Id, OpDims.DimGuid(dim),
                        oe.CategoryTags.GetValueOrDefault(dim), ne.CategoryTags.GetValueOrDefault(dim));
            });
        // Within each system, captured events and deleted events are diffed as two separate keyed
        // lists, with the system Id in the parent slot, and both reuse DiffEventFields for their
        // field changes.
        OpHelpers.DiffList(ops, b, "AddSddSystem", "RemoveSddSystem", null, oa.Systems, na.Systems, s => s.Id,
            (os, ns) =>
            {
                OpHelpers.DiffScalar(ops, b, "RenameSddSystem", ns.Id, null, os.Name, ns.Name);
                // Here the Scope kind carries LocalActivities, while for activities it carries
                // SystemId, and Apply follows the same mapping.
                OpHelpers.DiffScalar(ops, b, "SetSddSystemScope", ns.Id, null, os.LocalActivities, ns.LocalActivities);
                OpHelpers.DiffScalar(ops, b, "SetSddSystemKind", ns.Id, null, os.Kind, ns.Kind);
                OpHelpers.DiffScalar(ops, b, "SetSddSystemDescription", ns.Id, null, os.Description, ns.Description);
                OpHelpers.DiffList(ops, b, "AddCapturedEvent", "RemoveCapturedEvent", ns.Id, os.Events, ns.Events,
                    e => e.Id, (x, y) => DiffEventFields(ops, b, ns.Id, x, y));
                OpHelpers.DiffList(ops, b, "AddDeletedEvent", "RemoveDeletedEvent", ns.Id, os.DeletedEvents, ns.DeletedEvents,
                    e => e.Id, (x, y) => DiffEventFields(ops, b, ns.Id, x, y));
            });
        return ops;
    }

    /// <summary>
    /// Emits one scalar comparison per event field, with the event as target and its system as
    /// parent. SetEventOverride is the exception: it puts the dimension Guid in the parent slot
    /// instead.
    /// </summary>
    private static void DiffEventFields(List<OpRecord> ops, Guid b, Guid systemId, SddEvent oe, SddEvent ne)
    {
        OpHelpers.DiffScalar(ops, b, "SetEventClassification", ne.Id, systemId, oe.ActivityId, ne.ActivityId);
        OpHelpers.DiffScalar(ops, b, "SetEventPerformance", ne.Id, systemId, oe.Performance, ne.Performance);
        OpHelpers.DiffScalar(ops, b, "SetEventTimestamp", ne.Id, systemId, oe.TimestampUtc, ne.TimestampUtc);
        OpHelpers.DiffScalar(ops, b, "SetEventConnected", ne.Id, systemId, oe.Connected, ne.Connected);
        OpHelpers.DiffScalar(ops, b, "SetEventExclusive", ne.Id, systemId, oe.Exclusive, ne.Exclusive);
        OpHelpers.DiffScalar(ops, b, "SetEventDescription", ne.Id, systemId, oe.Description, ne.Description);
        OpHelpers.DiffScalar(ops, b, "SetEventIndex", ne.Id, systemId, oe.Index, ne.Index);
        foreach (var dim in OpDims.AllDims(oe.CategoryOverrides, ne.CategoryOverrides))
            OpHelpers.DiffScalar(ops, b, "SetEventOverride", ne.Id, OpDims.DimGuid(dim),
                oe.CategoryOverrides.GetValueOrDefault(dim), ne.CategoryOverrides.GetValueOrDefault(dim));
    }

    /// <summary>
    /// Starts from the server snapshot and applies the records in order, producing one outcome per
    /// record. Each lookup sees the state left by the records before it, so a target added earlier
    /// in the list can be found. The result carries the re-serialized analysis.
    /// </summary>
    public MergeResult Replay(string serverJson, string localJson, IReadOnlyList<OpRecord> ops)
    {
        SddAnalysis a = OpHelpers.DJ<SddAnalysis>(serverJson);
        var outcomes = new List<OpOutcome>();
        foreach (var op in ops) outcomes.Add(Apply(a, op));
        return new MergeResult(OpHelpers.J(a), outcomes, false);
    }

    /// <summary>
    /// Each case resolves its target in the current state of a. When the activity, system or event
    /// is absent, the record yields Missing instead of throwing.
    /// </summary>
    private static OpOutcome Apply(SddAnalysis a, OpRecord op)
    {
        switch (op.OpKind)
        {
            case "RenameAnalysis": return OpHelpers.ApplyScalar(op, a.Name, v => a.Name = v);
            case "SetAnalysisPurged": return OpHelpers.ApplyScalar(op, a.Purged, v => a.Purged = v);
            case "SetAnalysisExternalRef": return OpHelpers.ApplyScalar(op, a.ExternalRef, v => a.ExternalRef = v);
            case "AddSddActivity": return OpHelpers.ApplyAdd(op, a.Activities, x => x.Id);
            case "RemoveSddActivity": return OpHelpers.ApplyRemove(op, a.Activities, x => x.Id);
            case "RenameSddActivity":
            {
                var act = Act(op);
                return act == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, act.Name, v => act.Name = v);
            }
            case "SetSddActivityScope":
            {
                var act = Act(op);
                return act == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, act.SystemId, v => act.SystemId = v);
            }
            case "SetSddActivityTag":
            {
                var act = Act(op);
                if (act == null) return OpHelpers.Missing(op);
                // ParentTargetId holds the dimension Guid written by Diff, not a parent id. If it
                // is null, .Value throws rather than returning an outcome.
                var dim = OpDims.GuidDim(op.ParentTargetId!.Value);
                return OpHelpers.ApplyScalar(op, act.CategoryTags.GetValueOrDefault(dim), v => act.CategoryTags[dim] = v);
            }
            case "AddSddSystem": return OpHelpers.ApplyAdd(op, a.Systems, x => x.Id);
            case "RemoveSddSystem": return OpHelpers.ApplyRemove(op, a.Systems, x => x.Id);
            case "RenameSddSystem":
            {
                // A system is looked up by TargetId when its own fields change, and by
                // ParentTargetId when its event lists change, matching the slots Diff fills.
                var s = System(a, op.TargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, s.Name, v => s.Name = v);
            }
            case "SetSddSystemScope":
            {
                var s = System(a, op.TargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, s.LocalActivities, v => s.LocalActivities = v);
            }
            case "SetSddSystemKind":
            {
                var s = System(a, op.TargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, s.Kind, v => s.Kind = v);
            }
            case "SetSddSystemDescription":
            {
                var s = System(a, op.TargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, s.Description, v => s.Description = v);
            }
            case "AddCapturedEvent":
            {
                // Event additions and removals reach their list through the system in the parent
                // slot, so a system absent from the server snapshot makes the record Missing.
                var s = System(a, op.ParentTargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyAdd(op, s.Events, e => e.Id);
            }
            case "RemoveCapturedEvent":
            {
                var s = System(a, op.ParentTargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyRemove(op, s.Events, e => e.Id);
            }
            case "AddDeletedEvent":
            {
                var s = System(a, op.ParentTargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyAdd(op, s.DeletedEvents, e => e.Id);
            }
            case "RemoveDeletedEvent":
            {
                var s = System(a, op.ParentTargetId);
                return s == null ? OpHelpers.Missing(op) : OpHelpers.ApplyRemove(op, s.DeletedEvents, e => e.Id);
            }
            case "SetEventClassification":
            {
                // Events are found by TargetId alone, so the parent slot is never consulted for
                // them. This is what lets SetEventOverride reuse that slot for a dimension.
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.ActivityId, v => e.ActivityId = v);
            }
            case "SetEventPerformance":
            {
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.Performance, v => e.Performance = v);
            }
            case "SetEventTimestamp":
            {
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.TimestampUtc, v => e.TimestampUtc = v);
            }
            case "SetEventConnected":
            {
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.Connected, v => e.Connected = v);
            }
            case "SetEventExclusive":
            {
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.Exclusive, v => e.Exclusive = v);
            }
            case "SetEventDescription":
            {
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.Description, v => e.Description = v);
            }
            case "SetEventIndex":
            {
                var e = Evt(a, op);
                return e == null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, e.Index, v => e.Index = v);
            }
            case "SetEventOverride":
            {
                var e = Evt(a, op);
                if (e == null) return OpHelpers.Missing(op);
                // As with activity tags, the parent slot holds the dimension Guid, and a null
                // there throws.
                var dim = OpDims.GuidDim(op.ParentTargetId!.Value);
                return OpHelpers.ApplyScalar(op, e.CategoryOverrides.GetValueOrDefault(dim), v => e.CategoryOverrides[dim] = v);
            }
            // Kinds not handled above are reported as InvalidOperation with the kind in the
            // message, and Replay moves on to the next record.
            default: return new OpOutcome(op, ReplayResult.InvalidOperation, "unknown kind " + op.OpKind);
        }

        // Act reads activities from the captured a rather than from a parameter, unlike the two
        // helpers below it.
        SddActivity? Act(CyteMex.Data.Merge.OpRecord o) =>
            a.Activities.FirstOrDefault(x => x.Id == o.TargetId);
        SddSystem? System(SddAnalysis an, Guid? id) => an.Systems.FirstOrDefault(x => x.Id == id);
        // Searches each system's captured events and then its deleted events, in system order, and
        // returns the first Id match. Field records therefore apply to whichever list the event
        // currently sits in.
        SddEvent? Evt(SddAnalysis an, CyteMex.Data.Merge.OpRecord o) =>
            an.Systems.SelectMany(s => s.Events.Concat(s.DeletedEvents)).FirstOrDefault(e => e.Id == o.TargetId);
    }
}
