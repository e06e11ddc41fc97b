/*
 * Turns two JSON snapshots of a category catalog into operation records and replays such records
 * onto a server snapshot. Diff walks every CategoryDimension and tags each record with that
 * dimension's Guid as parent id. Apply maps the Guid back to choose the list to edit. Replay
 * applies records in the given order, returns one outcome per record, and never blocks publishing.
 */
using System.Runtime.CompilerServices;
using Soltelix.Core.Categories;

namespace CyteMex.Data.Merge;

/// <summary>Op-log adapter for <see cref="CategoryCatalog"/>: the dimension lists with nested
/// code/name edits. Diff → catalog ops; Replay applies them and NEVER blocks (catalog ops are
/// add/remove/set, all well-defined under drift; unknown ops are reported as invalid).</summary>
public sealed class CatalogOps : IAggregateOps
{
    // Declares the sync document type.
    [ModuleInitializer]
    internal static void Register() => OpEngine.Register("CategoryCatalog", new CatalogOps());

    public string NameOf(string json) => "Šifranti";

    public IReadOnlyList<OpRecord> Diff(string oldJson, string newJson)
    {
        var o = OpHelpers.DJ<CategoryCatalog>(oldJson)!;
        var n = OpHelpers.DJ<CategoryCatalog>(newJson)!;
        // The single Guid created here is passed to every helper call, so all records from one
        // diff share it.
        var ops = new List<OpRecord>(); var op = Guid.NewGuid();
        foreach (var dim in Enum.GetValues<CategoryDimension>())
        {
            var ov = o.Values(dim);
            var nv = n.Values(dim);
            OpHelpers.DiffList(ops, op, "AddCategory", "RemoveCategory", OpDims.DimGuid(dim), ov, nv,
                c => c.Id,
                (oc, nc) =>
                {
                    OpHelpers.DiffScalar(ops, op, "SetCategoryCode", nc.Id, OpDims.DimGuid(dim), oc.Code, nc.Code);
                    OpHelpers.DiffScalar(ops, op, "SetCategoryName", nc.Id, OpDims.DimGuid(dim), oc.Name, nc.Name);
                });
        }
        return ops;
    }

    public MergeResult Replay(string? serverJson, string? localJson, IReadOnlyList<OpRecord> ops)
    {
        // localJson is not read; the result comes only from the server snapshot plus the records.
        var merged = OpHelpers.DJ<CategoryCatalog>(serverJson)!;
        var outcomes = new List<OpOutcome>();
        foreach (var op in ops) outcomes.Add(Apply(merged, op));
        return new MergeResult(OpHelpers.J(merged), outcomes, BlocksPublish: false);
    }

    private static OpOutcome Apply(CategoryCatalog c, OpRecord op)
    {
        var dim = OpDims.GuidDim(op.ParentTargetId!.Value);
        // A dimension absent from the server snapshot gets an empty list stored back into
        // Dimensions, so an add into it still works.
        if (!c.Dimensions.TryGetValue(dim, out var list)) c.Dimensions[dim] = list = new List<Category>();
        var target = list.FirstOrDefault(x => x.Id == op.TargetId);   // null for Add* and for missing targets
        return op.OpKind switch
        {
            "AddCategory" => OpHelpers.ApplyAdd(op, list, x => x.Id),
            "RemoveCategory" => OpHelpers.ApplyRemove(op, list, x => x.Id),
            "SetCategoryCode" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Code, v => target.Code = v),
            "SetCategoryName" => target is null ? OpHelpers.Missing(op) : OpHelpers.ApplyScalar(op, target.Name, v => target.Name = v),
            _ => new OpOutcome(op, ReplayResult.InvalidOperation, "unknown kind " + op.OpKind)
        };
    }
}
