using System.Buffers.Binary;
using System.Text.Json;
using Soltelix.Core.Categories;
using Soltelix.Core.MasterData;
using Soltelix.Core.Sync;

namespace CyteMex.Data.Merge;

/// <summary>Diff and apply helpers the aggregate handlers share. Values are compared by their
/// payload JSON (<see cref="SyncJson.Options"/>), so lists and records compare by content.</summary>
public static class OpHelpers
{
    /// <summary>Deserialize a payload; null gives default.</summary>
    public static T? DJ<T>(string? json) => json is null ? default : JsonSerializer.Deserialize<T>(json, SyncJson.Options);

    /// <summary>Serialize a value as a payload.</summary>
    public static string J(object? value) => JsonSerializer.Serialize(value, SyncJson.Options);

    /// <summary>Add/Remove ops for items only on one side (matched by <paramref name="key"/>), and
    /// <paramref name="diffItem"/> for items on both.</summary>
    public static void DiffList<T>(List<OpRecord> ops, Guid batch, string addKind, string removeKind, Guid? parent,
        IEnumerable<T>? oldItems, IEnumerable<T>? newItems, Func<T, Guid> key, Action<T, T> diffItem)
    {
        var old = new Dictionary<Guid, T>();
        foreach (var o in oldItems ?? []) old.TryAdd(key(o), o);
        var kept = new HashSet<Guid>();
        foreach (var n in newItems ?? [])
        {
            var k = key(n);
            if (!kept.Add(k)) continue;
            if (old.TryGetValue(k, out var o)) diffItem(o, n);
            else ops.Add(Op(batch, addKind, k, parent, J(n), null, k));
        }
        foreach (var (k, o) in old)
            if (!kept.Contains(k)) ops.Add(Op(batch, removeKind, k, parent, null, J(o), null));
    }

    /// <summary>One Set op when the value changed.</summary>
    public static void DiffScalar<T>(List<OpRecord> ops, Guid batch, string kind, Guid? target, Guid? parent, T oldValue, T newValue)
    {
        var seen = J(oldValue);
        var value = J(newValue);
        if (seen != value) ops.Add(Op(batch, kind, target, parent, value, seen, null));
    }

    /// <summary>Add the op's item unless an item with its key is there already.</summary>
    public static OpOutcome ApplyAdd<T>(OpRecord op, IList<T> list, Func<T, Guid> key)
    {
        if (!TryRead<T>(op.PayloadJson, out var item)) return Invalid(op);
        var k = key(item);
        if (list.Any(x => key(x) == k)) return new OpOutcome(op, ReplayResult.AlreadyApplied, null);
        list.Add(item);
        return new OpOutcome(op, ReplayResult.Applied, null);
    }

    /// <summary>Remove the op's target; it wins over another device's edit of the item.</summary>
    public static OpOutcome ApplyRemove<T>(OpRecord op, IList<T> list, Func<T, Guid> key)
    {
        if (op.TargetId is not { } k) return Invalid(op);
        var i = 0;
        while (i < list.Count && key(list[i]) != k) i++;
        if (i == list.Count) return new OpOutcome(op, ReplayResult.AlreadyApplied, null);
        var edited = op.SeenJson is not null && J(list[i]) != op.SeenJson;
        list.RemoveAt(i);
        return new OpOutcome(op, edited ? ReplayResult.AppliedConflictTabletWon : ReplayResult.Applied, null);
    }

    /// <summary>Set the op's value over <paramref name="current"/>: already there, applied over the
    /// value the tablet saw, or applied over another device's change.</summary>
    public static OpOutcome ApplyScalar<T>(OpRecord op, T current, Action<T> set)
    {
        if (!TryRead<T>(op.PayloadJson, out var value)) return Invalid(op);
        var now = J(current);
        if (now == op.PayloadJson) return new OpOutcome(op, ReplayResult.AlreadyApplied, null);
        set(value);
        return op.SeenJson is null || now == op.SeenJson
            ? new OpOutcome(op, ReplayResult.Applied, null)
            : new OpOutcome(op, ReplayResult.AppliedConflictTabletWon, "server held " + now);
    }

    /// <summary>The op's target is gone server-side.</summary>
    public static OpOutcome Missing(OpRecord op) => new(op, ReplayResult.SkippedTargetMissing, "target missing");

    private static OpOutcome Invalid(OpRecord op) => new(op, ReplayResult.InvalidOperation, "unreadable payload");

    private static bool TryRead<T>(string? json, out T value)
    {
        value = default!;
        if (json is null) return false;
        try { value = JsonSerializer.Deserialize<T>(json, SyncJson.Options)!; return true; }
        catch (JsonException) { return false; }
    }

    private static OpRecord Op(Guid batch, string kind, Guid? target, Guid? parent, string? payload, string? seen, Guid? created) => new()
    {
        BatchId = batch, OpKind = kind, TargetId = target, ParentTargetId = parent,
        PayloadJson = payload, SeenJson = seen, CreatedEntityId = created, CreatedUtc = DateTime.UtcNow,
    };

    /// <summary>A fixed Guid standing for an enum value in an op's target slot.</summary>
    internal static Guid EnumGuid(int value, short kind) => new(value, kind, 0, 0, 0, 0, 0, 0, 0, 0, 0);

    internal static int GuidEnum(Guid g) => BinaryPrimitives.ReadInt32LittleEndian(g.ToByteArray());
}

/// <summary>Category dimensions as op targets.</summary>
public static class OpDims
{
    public static Guid DimGuid(CategoryDimension dim) => OpHelpers.EnumGuid((int)dim, 1);

    public static CategoryDimension GuidDim(Guid g) => (CategoryDimension)OpHelpers.GuidEnum(g);

    /// <summary>The dimensions tagged on either side.</summary>
    public static IEnumerable<CategoryDimension> AllDims(Dictionary<CategoryDimension, Guid?> a, Dictionary<CategoryDimension, Guid?> b) =>
        a.Keys.Union(b.Keys).ToList();
}

/// <summary>Master-data registries as op targets.</summary>
public static class OpRegistries
{
    public static Guid RegGuid(MasterRegistry reg) => OpHelpers.EnumGuid((int)reg, 2);

    public static MasterRegistry GuidReg(Guid g) => (MasterRegistry)OpHelpers.GuidEnum(g);
}
