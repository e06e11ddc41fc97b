/*
 * Computes the changes between two JSON snapshots of a Z2 analysis as operation records, and
 * replays such records onto a server copy to merge concurrent edits. Diff deserializes both
 * snapshots and compares them in a fixed order: top-level scalars, header fields, time components,
 * worker practice entries, reference id lists, then sections, parameters, measurements and
 * interruptions. Every record from one Diff call shares one batch id. Replay deserializes the
 * server JSON, runs each record through Apply in list order, and serializes the changed analysis
 * with one outcome per record. The kind strings are the contract between the two halves: every
 * kind Diff passes on has a matching case in Apply.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Soltelix.Core.Categories;
using Soltelix.Core.Z2;

namespace CyteMex.Data.Merge;

/// <summary>
/// Z2-analyysin op-generaattori: diff + replay kenttä- ja kokoelma-atomeille. Parametrin poisto
/// kaskadoi mittausten parametriarvoihin; kohdan poisto poistaa kohdan parametrit.
/// </summary>
public sealed class Z2Ops : IAggregateOps
{
    /// <summary>
    /// Runs when the module is first loaded, so the engine can route work to this instance under
    /// the "Z2Analysis" key without any explicit setup call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => OpEngine.Register("Z2Analysis", new Z2Ops());

    /// <summary>
    /// Deserializes the whole snapshot just to read its Name, so the cost grows with the size of
    /// the analysis.
    /// </summary>
    public string NameOf(string json) => OpHelpers.DJ<Z2Analysis>(json).Name;

    /// <summary>
    /// Builds a standalone add-measurement record outside Diff. It gets its own fresh batch id, so
    /// it is never grouped with a Diff batch. The whole measurement is serialized into the payload,
    /// and both CreatedEntityId and TargetId are set to the measurement's id.
    /// </summary>
    public static OpRecord AddMeasurementOp(Z2Measurement added) => new()
    {
        BatchId = Guid.NewGuid(), OpKind = "AddZ2Measurement",
        ParentTargetId = null, CreatedEntityId = added.Id, TargetId = added.Id,
        PayloadJson = OpHelpers.J(added), CreatedUtc = DateTime.UtcNow,
    };

    /// <summary>
    /// Result order follows the call order below, and Replay applies records in that same order.
    /// Parameter records come before measurement records, so a new parameter is already present
    /// when Apply checks a measurement value that refers to it.
    /// </summary>
    public IReadOnlyList<OpRecord> Diff(string oldJson, string newJson)
    {
        // Both snapshots are fully deserialized up front, and every comparison below reads from
        // these two object graphs.
        var o = OpHelpers.DJ<Z2Analysis>(oldJson); var n = OpHelpers.DJ<Z2Analysis>(newJson);
        // The single batch id b is stamped on every record this call produces, so a whole edit
        // session can be grouped together downstream.
        var ops = new List<OpRecord>(); var b = Guid.NewGuid();
        // Analysis-level scalars pass null for both target ids because the analysis itself is the
        // target. Apply's matching cases write straight to the deserialized root.
        OpHelpers.DiffScalar(ops, b, "RenameZ2Analysis", null, null, o.Name, n.Name);
        OpHelpers.DiffScalar(ops, b, "SetZ2Purged", null, null, o.Purged, n.Purged);
        OpHelpers.DiffScalar(ops, b, "SetZ2RecoveryAllowance", null, null, o.RecoveryAllowancePercent, n.RecoveryAllowancePercent);
        OpHelpers.DiffScalar(ops, b, "SetZ2PersonalAllowance", null, null, o.PersonalAllowancePercent, n.PersonalAllowancePercent);
        OpHelpers.DiffScalar(ops, b, "SetZ2OtherAllowances", null, null, o.OtherAllowancesSeconds, n.OtherAllowancesSeconds);
        OpHelpers.DiffScalar(ops, b, "SetZ2SetupTime", null, null, o.SetupTimeSeconds, n.SetupTimeSeconds);
        // Header fields are compared pairwise under one kind per field. Each kind must keep its
        // exact spelling in Apply, or replay falls through to the unknown-kind default.
        var oh = o.Header; var nh = n.Header;
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderPartName", null, null, oh.PartName, nh.PartName);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderOrderNumber", null, null, oh.OrderNumber, nh.OrderNumber);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderWorker", null, null, oh.Worker, nh.Worker);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderDepartment", null, null, oh.Department, nh.Department);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderCostCenter", null, null, oh.CostCenter, nh.CostCenter);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderAnalyst", null, null, oh.Analyst, nh.Analyst);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderReviewer", null, null, oh.Reviewer, nh.Reviewer);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderApprover", null, null, oh.Approver, nh.Approver);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderNotes", null, null, oh.Notes, nh.Notes);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderExternalRef", null, null, oh.ExternalRef, nh.ExternalRef);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderStudyNumber", null, null, oh.StudyNumber, nh.StudyNumber);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderWorkOrderName", null, null, oh.WorkOrderName, nh.WorkOrderName);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderWorkplaceNumber", null, null, oh.WorkplaceNumber, nh.WorkplaceNumber);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderOrderQuantity", null, null, oh.OrderQuantity, nh.OrderQuantity);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderRecordingDate", null, null, oh.RecordingDate, nh.RecordingDate);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderRecordingStart", null, null, oh.RecordingStart, nh.RecordingStart);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderRecordingEnd", null, null, oh.RecordingEnd, nh.RecordingEnd);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderTechnologyMethod", null, null, oh.TechnologyMethod, nh.TechnologyMethod);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderEnvironment", null, null, oh.EnvironmentInfluences, nh.EnvironmentInfluences);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderRewardMode", null, null, oh.RewardMode, nh.RewardMode);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderWorkQuality", null, null, oh.WorkQuality, nh.WorkQuality);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderReviewedDate", null, null, oh.ReviewedDate, nh.ReviewedDate);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderApprovedDate", null, null, oh.ApprovedDate, nh.ApprovedDate);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderValidFrom", null, null, oh.ValidFrom, nh.ValidFrom);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderValidTo", null, null, oh.ValidTo, nh.ValidTo);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderTgComment", null, null, oh.TgComment, nh.TgComment);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderTerComment", null, null, oh.TerComment, nh.TerComment);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderTvComment", null, null, oh.TvComment, nh.TvComment);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderOtherComment", null, null, oh.OtherAllowancesComment, nh.OtherAllowancesComment);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderTe1Comment", null, null, oh.Te1Comment, nh.Te1Comment);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderTrComment", null, null, oh.TrComment, nh.TrComment);
        // Time components are matched by Id. Each matched pair compares name, value and basis, and
        // those records carry the component id as TargetId, which Apply uses to find the component
        // again.
        OpHelpers.DiffList(ops, b, "AddZ2TimeComponent", "RemoveZ2TimeComponent", null,
            oh.TimeComponents, nh.TimeComponents, c => c.Id,
            (oc, nc) =>
            {
                // nc.Id is the target. The pair was matched by Id, so oc.Id is the same value.
                OpHelpers.DiffScalar(ops, b, "SetZ2TimeComponentName", nc.Id, null, oc.Name, nc.Name);
                OpHelpers.DiffScalar(ops, b, "SetZ2TimeComponentValue", nc.Id, null, oc.ValueMinutes, nc.ValueMinutes);
                OpHelpers.DiffScalar(ops, b, "SetZ2TimeComponentBasis", nc.Id, null, oc.Basis, nc.Basis);
            });
        // Tyoyhteydet + sisennys (diff): Z2Header.PartIds/WorkerIds/
        // EquipmentIds + 3 paa-FK-viittausta sekä Z2WorkerPractice-työntekijäkohtaiset sisennysarvot.
        foreach (var wid in oh.WorkerPractice.Keys.Union(nh.WorkerPractice.Keys))
        {
            // Keys come from the union of both dictionaries, so a worker present on only one side
            // is compared against a default Z2WorkerPractice. For example, a worker new in the
            // snapshot with SimilarWork set is compared against the default SimilarWork value
            // rather than skipped.
            var oWp = oh.WorkerPractice.GetValueOrDefault(wid) ?? new Z2WorkerPractice();
            var nWp = nh.WorkerPractice.GetValueOrDefault(wid) ?? new Z2WorkerPractice();
            OpHelpers.DiffScalar(ops, b, "SetZ2WorkerPracticeSimilar", wid, null, oWp.SimilarWork, nWp.SimilarWork);
            OpHelpers.DiffScalar(ops, b, "SetZ2WorkerPracticeMachine", wid, null, oWp.MachineWork, nWp.MachineWork);
        }
        // These id lists hold bare Guids. The Guid is its own key and the update callback is
        // empty, because an id has no fields to change, only presence.
        OpHelpers.DiffList(ops, b, "AddZ2HeaderPart", "RemoveZ2HeaderPart", null, oh.PartIds, nh.PartIds, g => g, (_, _) => { });
        OpHelpers.DiffList(ops, b, "AddZ2HeaderWorker", "RemoveZ2HeaderWorker", null, oh.WorkerIds, nh.WorkerIds, g => g, (_, _) => { });
        OpHelpers.DiffList(ops, b, "AddZ2HeaderEquipment", "RemoveZ2HeaderEquipment", null, oh.EquipmentIds, nh.EquipmentIds, g => g, (_, _) => { });
        // Reference ids on the header are compared as plain scalars after the id lists, under
        // separate kinds from the free-text Department and CostCenter fields above.
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderDepartmentId", null, null, oh.DepartmentId, nh.DepartmentId);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderCostCenterId", null, null, oh.CostCenterId, nh.CostCenterId);
        OpHelpers.DiffScalar(ops, b, "SetZ2HeaderStandardTaskId", null, null, oh.StandardTaskId, nh.StandardTaskId);
        // Computed before any collection diff so the measurement comparison can skip values of
        // removed parameters. Example: old parameters {P1, P2} and new {P1} give removed = {P2}.
        var removed = o.Parameters.Select(p => p.Id).Except(n.Parameters.Select(p => p.Id)).ToHashSet();
        // Sections are matched by Id, and each scalar property of a matched pair gets its own kind
        // with the section id as TargetId.
        OpHelpers.DiffList(ops, b, "AddZ2Section", "RemoveZ2Section", null, o.Sections, n.Sections, s => s.Id,
            (os, ns) =>
            {
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionName", ns.Id, null, os.Name, ns.Name);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionPoint", ns.Id, null, os.MeasurementPoint, ns.MeasurementPoint);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionOrder", ns.Id, null, os.Order, ns.Order);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionQuantity", ns.Id, null, os.DefaultQuantity, ns.DefaultQuantity);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionRating", ns.Id, null, os.DefaultRating, ns.DefaultRating);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionEpsilon", ns.Id, null, os.TargetEpsilon, ns.TargetEpsilon);
                // Category tags are compared over the dimensions reported by OpDims.AllDims for
                // both tag sets. The dimension is carried in ParentTargetId via OpDims.DimGuid,
                // and Apply decodes it with OpDims.GuidDim. A dimension missing on one side is
                // read with GetValueOrDefault.
                foreach (var d in OpDims.AllDims(os.CategoryTags, ns.CategoryTags))
                    OpHelpers.DiffScalar(ops, b, "SetZ2SectionTag", ns.Id, OpDims.DimGuid(d),
                        os.CategoryTags.GetValueOrDefault(d), ns.CategoryTags.GetValueOrDefault(d));
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionEvaluate", ns.Id, null, os.Evaluate, ns.Evaluate);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionSumTimes", ns.Id, null, os.SumTimes, ns.SumTimes);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionGraphMin", ns.Id, null, os.GraphMin, ns.GraphMin);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionGraphMax", ns.Id, null, os.GraphMax, ns.GraphMax);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionTypeRef", ns.Id, null, os.SectionTypeId, ns.SectionTypeId);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionTimeType", ns.Id, null, os.TimeTypeId, ns.TimeTypeId);
                OpHelpers.DiffScalar(ops, b, "SetZ2SectionTimeTypeNote", ns.Id, null, os.TimeTypeNote, ns.TimeTypeNote);
            });
        // Parameters are diffed after sections and before measurements, so on replay parameter
        // adds and removals land before the measurement value records that depend on them.
        OpHelpers.DiffList(ops, b, "AddZ2Parameter", "RemoveZ2Parameter", null, o.Parameters, n.Parameters, p => p.Id,
            (op0, np) =>
            {
                OpHelpers.DiffScalar(ops, b, "SetZ2ParameterName", np.Id, null, op0.Name, np.Name);
                OpHelpers.DiffScalar(ops, b, "SetZ2ParameterUnit", np.Id, null, op0.Unit, np.Unit);
                OpHelpers.DiffScalar(ops, b, "SetZ2ParameterDefault", np.Id, null, op0.Default, np.Default);
                OpHelpers.DiffScalar(ops, b, "SetZ2ParameterSymbol", np.Id, null, op0.Symbol, np.Symbol);
            });
        // Measurements are matched by Id. Values keyed by a parameter are compared per key further
        // down, with the parameter id in ParentTargetId.
        OpHelpers.DiffList(ops, b, "AddZ2Measurement", "RemoveZ2Measurement", null, o.Measurements, n.Measurements, m => m.Id,
            (om, nm) =>
            {
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementSection", nm.Id, null, om.SectionId, nm.SectionId);
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementCycle", nm.Id, null, om.CycleNumber, nm.CycleNumber);
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementFrame", nm.Id, null, om.FrameSeconds, nm.FrameSeconds);
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementPerformance", nm.Id, null, om.Performance, nm.Performance);
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementQuantity", nm.Id, null, om.Quantity, nm.Quantity);
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementValid", nm.Id, null, om.Valid, nm.Valid);
                OpHelpers.DiffScalar(ops, b, "SetZ2MeasurementUseForEpsilon", nm.Id, null, om.UseForEpsilon, nm.UseForEpsilon);
                // Example: old values {P1: 3, P2: 5} and new values {P1: 4}, with removed = {P2}.
                // Only P1 is compared, giving a 3 to 4 record. P2 gets no record, because
                // replaying RemoveZ2Parameter deletes it from every measurement. A key absent on
                // one side is passed as null.
                foreach (var p in om.ParameterValues.Keys.Union(nm.ParameterValues.Keys).Distinct()
                             .Where(k => !removed.Contains(k)).ToList())  // paritason kaskadi kattaa poistot
                    OpHelpers.DiffScalar<double?>(ops, b, "SetZ2MeasurementParameterValue", nm.Id, p,
                        om.ParameterValues.TryGetValue(p, out var ov) ? ov : null,
                        nm.ParameterValues.TryGetValue(p, out var nv) ? nv : null);
            });
        // Interruptions follow the same Id-matched pattern, and each of their five scalars has its
        // own kind.
        OpHelpers.DiffList(ops, b, "AddZ2Interruption", "RemoveZ2Interruption", null, o.Interruptions, n.Interruptions, i => i.Id,
            (oi, ni) =>
            {
                OpHelpers.DiffScalar(ops, b, "SetZ2InterruptionStart", ni.Id, null, oi.StartSeconds, ni.StartSeconds);
                OpHelpers.DiffScalar(ops, b, "SetZ2InterruptionStop", ni.Id, null, oi.StopSeconds, ni.StopSeconds);
                OpHelpers.DiffScalar(ops, b, "SetZ2InterruptionDescription", ni.Id, null, oi.Description, ni.Description);
                OpHelpers.DiffScalar(ops, b, "SetZ2InterruptionCounted", ni.Id, null, oi.Counted, ni.Counted);
                OpHelpers.DiffScalar(ops, b, "SetZ2InterruptionGroup", ni.Id, null, oi.AllowanceGroup, ni.AllowanceGroup);
            });
        // Can be empty when nothing differs. Callers receive the records in generation order.
        return ops;
    }

    /// <summary>
    /// Starts from the server snapshot, not the local one, so records are applied on top of the
    /// server's current state. Earlier records in the list change the state that later records see.
    /// </summary>
    public MergeResult Replay(string serverJson, string localJson, IReadOnlyList<OpRecord> ops)
    {
        // A fresh object graph is deserialized on each call and changed in place by every Apply
        // call.
        var a = OpHelpers.DJ<Z2Analysis>(serverJson);
        var outcomes = new List<OpOutcome>();
        // Outcomes line up one-to-one and in order with the input records, including
        // missing-target and unknown-kind results. A record is never skipped.
        foreach (var op in ops) outcomes.Add(Apply(a, op));
        // The analysis is serialized once after all records have been applied.
        return new MergeResult(OpHelpers.J(a), outcomes, false);
    }

    /// <summary>
    /// Dispatches one record by its kind string and changes a in place. Field-level kinds first
    /// find their entity by TargetId and report Missing when it is absent. Add and remove kinds
    /// delegate to the OpHelpers list helpers with an Id key.
    /// </summary>
    private static OpOutcome Apply(Z2Analysis a, OpRecord op)
    {
        // The case labels must match the kind strings Diff produces character for character. A
        // mismatch is reported as InvalidOperation by the default case.
        switch (op.OpKind)
        {
            case "RenameZ2Analysis": return OpHelpers.ApplyScalar(op, a.Name, v => a.Name = v);
            case "SetZ2Purged": return OpHelpers.ApplyScalar(op, a.Purged, v => a.Purged = v);
            case "SetZ2RecoveryAllowance": return OpHelpers.ApplyScalar(op, a.RecoveryAllowancePercent, v => a.RecoveryAllowancePercent = v);
            case "SetZ2PersonalAllowance": return OpHelpers.ApplyScalar(op, a.PersonalAllowancePercent, v => a.PersonalAllowancePercent = v);
            case "SetZ2OtherAllowances": return OpHelpers.ApplyScalar(op, a.OtherAllowancesSeconds, v => a.OtherAllowancesSeconds = v);
            case "SetZ2SetupTime": return OpHelpers.ApplyScalar(op, a.SetupTimeSeconds, v => a.SetupTimeSeconds = v);
            case "SetZ2HeaderPartName": return OpHelpers.ApplyScalar(op, a.Header.PartName, v => a.Header.PartName = v);
            case "SetZ2HeaderOrderNumber": return OpHelpers.ApplyScalar(op, a.Header.OrderNumber, v => a.Header.OrderNumber = v);
            case "SetZ2HeaderWorker": return OpHelpers.ApplyScalar(op, a.Header.Worker, v => a.Header.Worker = v);
            case "SetZ2HeaderDepartment": return OpHelpers.ApplyScalar(op, a.Header.Department, v => a.Header.Department = v);
            case "SetZ2HeaderCostCenter": return OpHelpers.ApplyScalar(op, a.Header.CostCenter, v => a.Header.CostCenter = v);
            case "SetZ2HeaderAnalyst": return OpHelpers.ApplyScalar(op, a.Header.Analyst, v => a.Header.Analyst = v);
            case "SetZ2HeaderReviewer": return OpHelpers.ApplyScalar(op, a.Header.Reviewer, v => a.Header.Reviewer = v);
            case "SetZ2HeaderApprover": return OpHelpers.ApplyScalar(op, a.Header.Approver, v => a.Header.Approver = v);
            case "SetZ2HeaderNotes": return OpHelpers.ApplyScalar(op, a.Header.Notes, v => a.Header.Notes = v);
            case "SetZ2HeaderExternalRef": return OpHelpers.ApplyScalar(op, a.Header.ExternalRef, v => a.Header.ExternalRef = v);
            case "SetZ2HeaderStudyNumber": return OpHelpers.ApplyScalar(op, a.Header.StudyNumber, v => a.Header.StudyNumber = v);
            case "SetZ2HeaderWorkOrderName": return OpHelpers.ApplyScalar(op, a.Header.WorkOrderName, v => a.Header.WorkOrderName = v);
            case "SetZ2HeaderWorkplaceNumber": return OpHelpers.ApplyScalar(op, a.Header.WorkplaceNumber, v => a.Header.WorkplaceNumber = v);
            case "SetZ2HeaderOrderQuantity": return OpHelpers.ApplyScalar(op, a.Header.OrderQuantity, v => a.Header.OrderQuantity = v);
            case "SetZ2HeaderRecordingDate": return OpHelpers.ApplyScalar(op, a.Header.RecordingDate, v => a.Header.RecordingDate = v);
            case "SetZ2HeaderRecordingStart": return OpHelpers.ApplyScalar(op, a.Header.RecordingStart, v => a.Header.RecordingStart = v);
            case "SetZ2HeaderRecordingEnd": return OpHelpers.ApplyScalar(op, a.Header.RecordingEnd, v => a.Header.RecordingEnd = v);
            case "SetZ2HeaderTechnologyMethod": return OpHelpers.ApplyScalar(op, a.Header.TechnologyMethod, v => a.Header.TechnologyMethod = v);
            case "SetZ2HeaderEnvironment": return OpHelpers.ApplyScalar(op, a.Header.EnvironmentInfluences, v => a.Header.EnvironmentInfluences = v);
            case "SetZ2HeaderRewardMode": return OpHelpers.ApplyScalar(op, a.Header.RewardMode, v => a.Header.RewardMode = v);
            case "SetZ2HeaderWorkQuality": return OpHelpers.ApplyScalar(op, a.Header.WorkQuality, v => a.Header.WorkQuality = v);
            case "SetZ2HeaderReviewedDate": return OpHelpers.ApplyScalar(op, a.Header.ReviewedDate, v => a.Header.ReviewedDate = v);
            case "SetZ2HeaderApprovedDate": return OpHelpers.ApplyScalar(op, a.Header.ApprovedDate, v => a.Header.ApprovedDate = v);
            case "SetZ2HeaderValidFrom": return OpHelpers.ApplyScalar(op, a.Header.ValidFrom, v => a.Header.ValidFrom = v);
            case "SetZ2HeaderValidTo": return OpHelpers.ApplyScalar(op, a.Header.ValidTo, v => a.Header.ValidTo = v);
            case "SetZ2HeaderTgComment": return OpHelpers.ApplyScalar(op, a.Header.TgComment, v => a.Header.TgComment = v);
            case "SetZ2HeaderTerComment": return OpHelpers.ApplyScalar(op, a.Header.TerComment, v => a.Header.TerComment = v);
            case "SetZ2HeaderTvComment": return OpHelpers.ApplyScalar(op, a.Header.TvComment, v => a.Header.TvComment = v);
            case "SetZ2HeaderOtherComment": return OpHelpers.ApplyScalar(op, a.Header.OtherAllowancesComment, v => a.Header.OtherAllowancesComment = v);
            case "SetZ2HeaderTe1Comment": return OpHelpers.ApplyScalar(op, a.Header.Te1Comment, v => a.Header.Te1Comment = v);
            case "SetZ2HeaderTrComment": return OpHelpers.ApplyScalar(op, a.Header.TrComment, v => a.Header.TrComment = v);
            // Time components live under the header, so add and remove work on
            // a.Header.TimeComponents.
            case "AddZ2TimeComponent": return OpHelpers.ApplyAdd(op, a.Header.TimeComponents, x => x.Id);
            case "RemoveZ2TimeComponent": return OpHelpers.ApplyRemove(op, a.Header.TimeComponents, x => x.Id);
            case "SetZ2TimeComponentName":
            case "SetZ2TimeComponentValue":
            case "SetZ2TimeComponentBasis":
            {
                // One lookup is shared by three kinds. A component removed on the server makes all
                // three report Missing instead of being recreated.
                var c = a.Header.TimeComponents.FirstOrDefault(x => x.Id == op.TargetId);
                if (c == null) return OpHelpers.Missing(op);
                if (op.OpKind == "SetZ2TimeComponentName") return OpHelpers.ApplyScalar(op, c.Name, v => c.Name = v);
                if (op.OpKind == "SetZ2TimeComponentValue") return OpHelpers.ApplyScalar(op, c.ValueMinutes, v => c.ValueMinutes = v);
                // Reached only for SetZ2TimeComponentBasis, since the case labels limit the kinds
                // to these three.
                return OpHelpers.ApplyScalar(op, c.Basis, v => c.Basis = v);
            }
            // Tyoyhteydet + Z2WorkerPractice sisennys (replay).
            case "SetZ2WorkerPracticeSimilar":
            case "SetZ2WorkerPracticeMachine":
            {
                // For these kinds TargetId is the worker id, as set by Diff at the worker practice
                // loop, not an entity id in a list.
                var wid = op.TargetId!.Value;
                if (op.OpKind == "SetZ2WorkerPracticeSimilar")
                    return OpHelpers.ApplyScalar(op, Prac(a, wid).SimilarWork, v => Prac(a, wid).SimilarWork = v);
                return OpHelpers.ApplyScalar(op, Prac(a, wid).MachineWork, v => Prac(a, wid).MachineWork = v);
            }
            // Header id lists use the Guid itself as key, matching the g => g key used by Diff.
            case "AddZ2HeaderPart": return OpHelpers.ApplyAdd(op, a.Header.PartIds, g => g);
            case "RemoveZ2HeaderPart": return OpHelpers.ApplyRemove(op, a.Header.PartIds, g => g);
            case "AddZ2HeaderWorker": return OpHelpers.ApplyAdd(op, a.Header.WorkerIds, g => g);
            case "RemoveZ2HeaderWorker": return OpHelpers.ApplyRemove(op, a.Header.WorkerIds, g => g);
            case "AddZ2HeaderEquipment": return OpHelpers.ApplyAdd(op, a.Header.EquipmentIds, g => g);
            case "RemoveZ2HeaderEquipment": return OpHelpers.ApplyRemove(op, a.Header.EquipmentIds, g => g);
            case "SetZ2HeaderDepartmentId": return OpHelpers.ApplyScalar(op, a.Header.DepartmentId, v => a.Header.DepartmentId = v);
            case "SetZ2HeaderCostCenterId": return OpHelpers.ApplyScalar(op, a.Header.CostCenterId, v => a.Header.CostCenterId = v);
            case "SetZ2HeaderStandardTaskId": return OpHelpers.ApplyScalar(op, a.Header.StandardTaskId, v => a.Header.StandardTaskId = v);
            case "AddZ2Parameter": return OpHelpers.ApplyAdd(op, a.Parameters, x => x.Id);
            // Parameter removal also clears the parameter's value from every measurement, which is
            // why Diff leaves out value records for removed parameters.
            case "RemoveZ2Parameter":
            {
                var outc = OpHelpers.ApplyRemove(op, a.Parameters, x => x.Id); // ensin lehden poisto (paikallinen paritason DELETE)
                // The cascade runs whenever TargetId has a value, whatever ApplyRemove reported.
                // So measurement values are cleared even if the server had already dropped the
                // parameter.
                if (op.TargetId is { } pid)
                    foreach (var m in a.Measurements) m.ParameterValues.Remove(pid); // paritason kaskadi serverissa
                return outc;
            }
            // Each parameter field kind looks up the parameter by TargetId through FindParam and
            // reports Missing if it has been removed.
            case "SetZ2ParameterName": { var p = FindParam(a, op); if (p == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, p.Name, v => p.Name = v); }
            case "SetZ2ParameterUnit": { var p = FindParam(a, op); if (p == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, p.Unit, v => p.Unit = v); }
            case "SetZ2ParameterDefault": { var p = FindParam(a, op); if (p == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, p.Default, v => p.Default = v); }
            case "SetZ2ParameterSymbol": { var p = FindParam(a, op); if (p == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, p.Symbol, v => p.Symbol = v); }
            // Reported as Missing rather than falling into the default, so these records do not
            // show up as unknown kinds.
            case "SetZ2SectionParameterDefault":
                // Superseded kind: no longer applied.
                return OpHelpers.Missing(op);
            // TargetId is the measurement and ParentTargetId is the parameter, matching the Diff
            // call that produces this kind.
            case "SetZ2MeasurementParameterValue":
            {
                var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId);
                // Three preconditions: the measurement exists, a parameter id is present, and that
                // parameter still exists in a.Parameters. The last check stops a value from being
                // written back for a parameter removed earlier in the same replay or on the
                // server.
                if (m == null || op.ParentTargetId is not { } pk || !a.Parameters.Any(p => p.Id == pk)) return OpHelpers.Missing(op);
                // The current value is read as null when the key is absent. Writing null deletes
                // the key and writing a number stores it, so a value with no entry and a null
                // value mean the same thing in both Diff and Replay.
                return OpHelpers.ApplyScalar<double?>(op, m.ParameterValues.TryGetValue(pk, out var v) ? v : null, fv =>
                { if (fv is { } d) m.ParameterValues[pk] = d; else m.ParameterValues.Remove(pk); });
            }
            case "AddZ2Section": return OpHelpers.ApplyAdd(op, a.Sections, x => x.Id);
            // After the section itself is removed, its section parameters are cleared through
            // Z2Parameters.RemoveSectionParameters.
            case "RemoveZ2Section":
            {
                var outc = OpHelpers.ApplyRemove(op, a.Sections, x => x.Id);
                // The follow-up removal runs only when the outcome is Applied or
                // AppliedConflictTabletWon, so a remove that did not take effect leaves section
                // parameters alone.
                if ((outc.Result == ReplayResult.Applied || outc.Result == ReplayResult.AppliedConflictTabletWon) && op.TargetId is { } sRm)
                    Soltelix.Core.Z2.Z2Parameters.RemoveSectionParameters(a, sRm); // paritason kohdallinen DELETE
                return outc;
            }
            // Section field kinds all repeat the same step: find the section by TargetId, report
            // Missing if it is gone, otherwise apply the scalar through its setter.
            case "SetZ2SectionName":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.Name, v => s.Name = v); }
            case "SetZ2SectionPoint":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.MeasurementPoint, v => s.MeasurementPoint = v); }
            case "SetZ2SectionOrder":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.Order, v => s.Order = v); }
            case "SetZ2SectionQuantity":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.DefaultQuantity, v => s.DefaultQuantity = v); }
            case "SetZ2SectionRating":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.DefaultRating, v => s.DefaultRating = v); }
            case "SetZ2SectionEpsilon":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.TargetEpsilon, v => s.TargetEpsilon = v); }
            // ParentTargetId carries the encoded tag dimension, and OpDims.GuidDim turns it back
            // into the dictionary key. The current value is read with GetValueOrDefault, and
            // writes go through the indexer, so a dimension with no entry yet is added.
            case "SetZ2SectionTag":
                { var tagSec = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (tagSec == null) return OpHelpers.Missing(op); var dim = OpDims.GuidDim(op.ParentTargetId!.Value);
                  return OpHelpers.ApplyScalar(op, tagSec.CategoryTags.GetValueOrDefault(dim), v => tagSec.CategoryTags[dim] = v); }
            case "SetZ2SectionEvaluate":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.Evaluate, v => s.Evaluate = v); }
            case "SetZ2SectionSumTimes":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.SumTimes, v => s.SumTimes = v); }
            case "SetZ2SectionGraphMin":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.GraphMin, v => s.GraphMin = v); }
            case "SetZ2SectionGraphMax":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.GraphMax, v => s.GraphMax = v); }
            case "SetZ2SectionTypeRef":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.SectionTypeId, v => s.SectionTypeId = v); }
            case "SetZ2SectionTimeType":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.TimeTypeId, v => s.TimeTypeId = v); }
            case "SetZ2SectionTimeTypeNote":
            { var s = a.Sections.FirstOrDefault(x => x.Id == op.TargetId); if (s == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, s.TimeTypeNote, v => s.TimeTypeNote = v); }
            // Measurements are added and removed by Id. The parameter value dictionary travels
            // with the measurement as a whole, not as separate records.
            case "AddZ2Measurement": return OpHelpers.ApplyAdd(op, a.Measurements, x => x.Id);
            case "RemoveZ2Measurement": return OpHelpers.ApplyRemove(op, a.Measurements, x => x.Id);
            // Measurement field kinds find the measurement by TargetId and report Missing when it
            // has been removed on the server.
            case "SetZ2MeasurementSection":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.SectionId, v => m.SectionId = v); }
            case "SetZ2MeasurementCycle":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.CycleNumber, v => m.CycleNumber = v); }
            case "SetZ2MeasurementFrame":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.FrameSeconds, v => m.FrameSeconds = v); }
            case "SetZ2MeasurementPerformance":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.Performance, v => m.Performance = v); }
            case "SetZ2MeasurementQuantity":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.Quantity, v => m.Quantity = v); }
            case "SetZ2MeasurementValid":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.Valid, v => m.Valid = v); }
            case "SetZ2MeasurementUseForEpsilon":
            { var m = a.Measurements.FirstOrDefault(x => x.Id == op.TargetId); if (m == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, m.UseForEpsilon, v => m.UseForEpsilon = v); }
            case "AddZ2Interruption": return OpHelpers.ApplyAdd(op, a.Interruptions, x => x.Id);
            case "RemoveZ2Interruption": return OpHelpers.ApplyRemove(op, a.Interruptions, x => x.Id);
            // Interruption field kinds follow the same find, Missing, then set pattern keyed by
            // TargetId.
            case "SetZ2InterruptionStart":
            { var i = a.Interruptions.FirstOrDefault(x => x.Id == op.TargetId); if (i == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, i.StartSeconds, v => i.StartSeconds = v); }
            case "SetZ2InterruptionStop":
            { var i = a.Interruptions.FirstOrDefault(x => x.Id == op.TargetId); if (i == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, i.StopSeconds, v => i.StopSeconds = v); }
            case "SetZ2InterruptionDescription":
            { var i = a.Interruptions.FirstOrDefault(x => x.Id == op.TargetId); if (i == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, i.Description, v => i.Description = v); }
            case "SetZ2InterruptionCounted":
            { var i = a.Interruptions.FirstOrDefault(x => x.Id == op.TargetId); if (i == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, i.Counted, v => i.Counted = v); }
            case "SetZ2InterruptionGroup":
            { var i = a.Interruptions.FirstOrDefault(x => x.Id == op.TargetId); if (i == null) return OpHelpers.Missing(op); return OpHelpers.ApplyScalar(op, i.AllowanceGroup, v => i.AllowanceGroup = v); }
            default:
                // An unrecognized kind produces an InvalidOperation outcome with the kind in its
                // message and leaves the analysis unchanged.
                return new OpOutcome(op, ReplayResult.InvalidOperation, "unknown kind " + op.OpKind);
        }
    }

    /// <summary>
    /// Shared by the parameter field cases. Returns null when no parameter has the record's
    /// TargetId, which the callers turn into Missing.
    /// </summary>
    private static Z2Parameter? FindParam(Z2Analysis a, OpRecord op) =>
        a.Parameters.FirstOrDefault(p => p.Id == op.TargetId);

    // Yhden (tyoyhteydet) sisennysentryn haku/luonti Replay:ssa.
    private static Z2WorkerPractice Prac(Z2Analysis a, Guid wid)
    {
        // Get-or-create: a worker with no entry gets a new default Z2WorkerPractice stored in the
        // header dictionary. So even reading the current value creates the entry, and the setter
        // lambda's second Prac call finds that stored instance.
        if (!a.Header.WorkerPractice.TryGetValue(wid, out var wp))
            a.Header.WorkerPractice[wid] = wp = new Z2WorkerPractice();
        return wp;
    }
}
