// Per-user, per-grid column layouts, stored in the shared document store.
//
// Each layout is one document whose id is derived from the user and the grid key.
using System;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

public sealed class SqliteGridLayoutStore : IGridLayoutStore
{
    public const string LayoutType = "GridLayout";

    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    public SqliteGridLayoutStore(IDocumentStore docs, IDeviceInfo device)
    {
        _docs = docs;
        _device = device;
    }

    /// <summary>
    /// Returns null when the pair has no saved layout.
    /// </summary>
    public string? Load(Guid userId, string gridKey) => _docs.Get(LayoutId(userId, gridKey))?.PayloadJson;

    public void Save(Guid userId, string gridKey, string layoutJson)
    {
        var id = LayoutId(userId, gridKey);
        // CreatedUtc survives overwrites; payload and DeviceId are replaced.
        var existing = _docs.Get(id);
        _docs.Save(new SyncDocument
        {
            Id = id,
            Type = LayoutType,
            PayloadJson = layoutJson,
            DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? DateTime.UtcNow,
        });
    }

    /// <summary>
    /// Load and Save both derive the id here, so a saved layout is found again only because the
    /// same user and key yield the same id.
    /// </summary>
    private static Guid LayoutId(Guid userId, string gridKey) => UserPrefDocument.Id(userId, gridKey);
}
