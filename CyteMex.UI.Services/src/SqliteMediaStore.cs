/*
 * Stores each media item as its own document of type MediaItem, keyed by the item's id. Queries
 * read every MediaItem document through All, deserialize it and filter in memory. Deletes are soft
 * deletes.
 */
using Soltelix.Core;
using Soltelix.Core.Media;
using Soltelix.Core.Sync;
using CyteMex.Data;

namespace CyteMex.UI.Services;

/// <summary>SQLite-backed <see cref="IMediaStore"/> – the documents live in the shared <c>Documents</c>
/// table (type <c>MediaItem</c>), so media travel through the same document pipeline as the other stores.</summary>
public sealed class SqliteMediaStore : IMediaStore
{
    public const string MediaType = "MediaItem";

    private readonly IDocumentStore _docs;
    private readonly IDeviceInfo _device;

    public SqliteMediaStore(IDocumentStore docs, IDeviceInfo device) { _docs = docs; _device = device; }

    /// <summary>
    /// Items come back in capture order, oldest first, and GetForAnchor keeps that order.
    /// </summary>
    public IReadOnlyList<MediaItem> GetForAnalysis(Guid analysisId) =>
        All().Where(m => m.AnalysisId == analysisId).OrderBy(m => m.CapturedUtc).ToList();

    public IReadOnlyList<MediaItem> GetForAnchor(Guid analysisId, Guid anchorId)
        => GetForAnalysis(analysisId).Where(m => m.AnchorId == anchorId).ToList();

    public MediaItem? Get(Guid id)
    {
        var doc = _docs.Get(id);
        return doc is null ? null : SyncJson.Deserialize<MediaItem>(doc.PayloadJson);
    }

    public void Save(MediaItem item)
    {
        // The first save uses the item's capture time as the creation time, and later saves keep
        // the stored one.
        var existing = _docs.Get(item.Id);
        _docs.Save(new SyncDocument
        {
            Id = item.Id, Type = MediaType, PayloadJson = SyncJson.Serialize(item), DeviceId = _device.DeviceId,
            CreatedUtc = existing?.CreatedUtc ?? item.CapturedUtc
        });
    }

    public void Delete(Guid id) => _docs.SoftDelete(id);

    public void DeleteForAnalysis(Guid analysisId)
    {
        // Each item that GetForAnalysis returns is soft-deleted one at a time.
        foreach (var m in GetForAnalysis(analysisId)) _docs.SoftDelete(m.Id);
    }

    /// <summary>
    /// Candidates are items whose Uploaded flag is false and whose own DeviceId equals the
    /// argument.
    /// </summary>
    public IReadOnlyList<MediaItem> GetUploadCandidates(string deviceId) =>
        All().Where(m => !m.Uploaded && m.DeviceId == deviceId).ToList();

    private IEnumerable<MediaItem> All()
    {
        foreach (var d in _docs.GetByType(MediaType))
        {
            MediaItem? item;
            // A payload that fails to parse as JSON is skipped without ending the enumeration, and
            // a null result is dropped as well.
            try { item = SyncJson.Deserialize<MediaItem>(d.PayloadJson); } catch (System.Text.Json.JsonException) { continue; }
            if (item is not null) yield return item;
        }
    }
}
