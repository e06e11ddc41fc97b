namespace Soltelix.Core.Media;

/// <summary>
/// Обмен файлами с API по идентификатору.
/// </summary>
public interface IMediaApi
{
    /// <summary>
    /// Uploads the content under the given id; the caller keeps ownership of the stream.
    /// </summary>
    System.Threading.Tasks.Task UploadAsync(System.Guid id, string contentType, System.IO.Stream content, System.Threading.CancellationToken ct = default);

    /// <summary>
    /// Returns a stream for the given id, which the caller must dispose.
    /// </summary>
    System.Threading.Tasks.Task<System.IO.Stream> DownloadAsync(System.Guid id, System.Threading.CancellationToken ct = default);
}
