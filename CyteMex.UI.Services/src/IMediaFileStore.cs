using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// The byte side of the Media row, kept off the row itself so the storage
/// backend can be swapped without touching stored rows.
public interface IMediaFileStore
{
    /// Stores `content` in this analysis's own folder for `mediaId` with the
    /// given extension; returns the bytes written.
    Task<long> SaveAsync(Guid analysisId, Guid mediaId, string extension, Stream content);
    /// <summary>
    /// Lets callers spot a row whose bytes are gone before calling OpenRead.
    /// </summary>
    bool Exists(MediaItem item);
    /// <summary>
    /// The caller owns the returned stream and must dispose it.
    /// </summary>
    Stream OpenRead(MediaItem item);
    /// The item's own on-disk path.
    string GetPath(MediaItem item);
    void Delete(MediaItem item);
    /// Whole-folder cleanup, used when an analysis is permanently purged.
    void DeleteAnalysis(Guid analysisId);
    /// Bytes on disk across one analysis's folder.
    long GetTotalSize(Guid analysisId);
}
