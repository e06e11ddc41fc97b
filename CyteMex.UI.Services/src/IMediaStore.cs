using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// Storage boundary for the Media row.
public interface IMediaStore
{
    IReadOnlyList<MediaItem> GetForAnalysis(Guid analysisId);
    IReadOnlyList<MediaItem> GetForAnchor(Guid analysisId, Guid anchorId);
    MediaItem? Get(Guid id);
    void Save(MediaItem item);
    void Delete(Guid id);
    /// <summary>
    /// Removes rows only; the bytes live behind IMediaFileStore.
    /// </summary>
    void DeleteForAnalysis(Guid analysisId);

    /// Media rows owned by this device that still need uploading.
    IReadOnlyList<MediaItem> GetUploadCandidates(string deviceId);
}
