/*
 * Computes per-field operation records between two JSON snapshots of master data and replays them
 * onto the server snapshot. Diff walks every MasterRegistry, giving each record the registry's
 * Guid as parent id and the entry Id as target. Apply maps the parent Guid back to the registry
 * list and looks up the target entry. All records from one Diff call share one fresh Guid. Replay
 * ignores the local snapshot, applies records in order, returns one outcome per record, and always
 * sets BlocksPublish to false.
 */
using System.Runtime.CompilerServices;
using Soltelix.Core.MasterData;

namespace CyteMex.Data.Merge;

/// <summary>Op-log adapter for <see cref="MasterData"/>: the entry registries (identity + active flag +
/// reference-study + thirteen person/asset fields). Diff → master-data ops; Replay applies them and never blocks.</summary>
public sealed class MasterDataOps : IAggregateOps
{
    // Declares the sync document type.
    [ModuleInitializer]
    internal static void Register() => OpEngine.Register("MasterData", new MasterDataOps());

    /// <summary>
    /// The json argument is not read, so every document of this type gets the same display name.
    /// </summary>
    public string NameOf(string json) => "Šifranti (matični podatki)";

    public IReadOnlyList<OpRecord> Diff(string oldJson, string newJson)
    {
        var o = OpHelpers.DJ<MasterData>(oldJson)!;
        var n = OpHelpers.DJ<MasterData>(newJson)!;
        // op is one fresh Guid passed to every helper call in this diff, grouping all the records
        // it produces.
        var ops = new List<OpRecord>(); var op = Guid.NewGuid();
        foreach (var reg in Enum.GetValues<MasterRegistry>())
        {
            var ov = o.Values(reg);
            var nv = n.Values(reg);
            OpHelpers.DiffList(ops, op, "AddMasterEntry", "RemoveMasterEntry", OpRegistries.RegGuid(reg), ov, nv,
                e => e.Id,
                (oe, ne) =>
                {
                    // The registry Guid is computed once per entry pair and reused as the parent
                    // id for all seventeen field records below.
                    var p = OpRegistries.RegGuid(reg);
                    // Each kind string here must match an arm of the switch in Apply exactly; a
                    // field diffed here but missing there replays as InvalidOperation with an
                    // "unknown kind" message.
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryCode", ne.Id, p, oe.Code, ne.Code);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryName", ne.Id, p, oe.Name, ne.Name);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryActive", ne.Id, p, oe.Active, ne.Active);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryReferenceStudyId", ne.Id, p, oe.ReferenceStudyId, ne.ReferenceStudyId);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryFirstName", ne.Id, p, oe.FirstName, ne.FirstName);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryLastName", ne.Id, p, oe.LastName, ne.LastName);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryPersonalId", ne.Id, p, oe.PersonalId, ne.PersonalId);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryGender", ne.Id, p, oe.Gender, ne.Gender);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryAge", ne.Id, p, oe.Age, ne.Age);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryPreparationNumber", ne.Id, p, oe.PreparationNumber, ne.PreparationNumber);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryYearBuilt", ne.Id, p, oe.YearBuilt, ne.YearBuilt);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryTechnicalState", ne.Id, p, oe.TechnicalState, ne.TechnicalState);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryMaterial", ne.Id, p, oe.Material, ne.Material);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryInitialState", ne.Id, p, oe.InitialState, ne.InitialState);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryDrawingNumber", ne.Id, p, oe.DrawingNumber, ne.DrawingNumber);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryMaterialNumber", ne.Id, p, oe.MaterialNumber, ne.MaterialNumber);
                    OpHelpers.DiffScalar(ops, op, "SetMasterEntryDimensions", ne.Id, p, oe.Dimensions, ne.Dimensions);
                });
        }
        return ops;
    }

    public MergeResult Replay(string? serverJson, string? localJson, IReadOnlyList<OpRecord> ops)
    {
        // localJson is never read; merging starts from the server snapshot, so local edits reach
        // the result only through the records.
        var merged = OpHelpers.DJ<MasterData>(serverJson)!;
        var outcomes = new List<OpOutcome>();
        // Records apply in list order to the same object, so a Set after a Remove of the same
        // entry finds no target and yields the Missing outcome.
        foreach (var op in ops) outcomes.Add(Apply(merged, op));
        return new MergeResult(OpHelpers.J(merged), outcomes, BlocksPublish: false);
    }

    private static OpOutcome Apply(MasterData m, OpRecord op)
    {
        // Every record must carry a ParentTargetId; a null one throws from Nullable.Value before
        // any kind check, so even an unknown kind fails here rather than being reported.
        var reg = OpRegistries.GuidReg(op.ParentTargetId!.Value);
        // A registry missing from the server snapshot gets a fresh empty list stored back into
        // Registries, so adding an entry to it works, while Set kinds on it fall to Missing.
        if (!m.Registries.TryGetValue(reg, out var list)) m.Registries[reg] = list = new List<MasterEntry>();
        // Add and Remove ignore this lookup; their helpers receive the list and x => x.Id as the
        // key instead.
        var target = list.FirstOrDefault(x => x.Id == op.TargetId);   // null for Add* and for missing targets
        // Each Set arm checks for a null target first, otherwise it hands ApplyScalar the current
        // value and a setter that assigns that property on the found entry.
        return op.OpKind switch
        {
            "AddMasterEntry" => OpHelpers.ApplyAdd(op, list, x => x.Id),
            "RemoveMasterEntry" => OpHelpers.ApplyRemove(op, list, x => x.Id),
            "SetMasterEntryCode" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Code, v => target.Code = v),
            "SetMasterEntryName" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Name, v => target.Name = v),
            "SetMasterEntryActive" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Active, v => target.Active = v),
            "SetMasterEntryReferenceStudyId" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.ReferenceStudyId, v => target.ReferenceStudyId = v),
            "SetMasterEntryFirstName" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.FirstName, v => target.FirstName = v),
            "SetMasterEntryLastName" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.LastName, v => target.LastName = v),
            "SetMasterEntryPersonalId" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.PersonalId, v => target.PersonalId = v),
            "SetMasterEntryGender" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Gender, v => target.Gender = v),
            "SetMasterEntryAge" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Age, v => target.Age = v),
            "SetMasterEntryPreparationNumber" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.PreparationNumber, v => target.PreparationNumber = v),
            "SetMasterEntryYearBuilt" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.YearBuilt, v => target.YearBuilt = v),
            "SetMasterEntryTechnicalState" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.TechnicalState, v => target.TechnicalState = v),
            "SetMasterEntryMaterial" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Material, v => target.Material = v),
            "SetMasterEntryInitialState" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.InitialState, v => target.InitialState = v),
            "SetMasterEntryDrawingNumber" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.DrawingNumber, v => target.DrawingNumber = v),
            "SetMasterEntryMaterialNumber" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.MaterialNumber, v => target.MaterialNumber = v),
            "SetMasterEntryDimensions" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Dimensions, v => target.Dimensions = v),
            _ => new OpOutcome(op, ReplayResult.InvalidOperation, "unknown kind " + op.OpKind)
        };
    }
}
