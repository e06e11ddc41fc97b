/*
 * Keeps media files on disk with one directory per analysis. Each directory is named by the
 * analysis GUID in "N" form, which is 32 hex digits without hyphens. Each file is named by its
 * media GUID plus a checked extension. The root comes from the provider each time a path is built,
 * so a changed root applies to the next call.
 */
using System.Text.RegularExpressions;
using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// <summary>
/// Desktop media file store: <c>{root}/{analysisId:N}/{mediaId:N}.{ext}</c> —
/// per-analysis directories make <see cref="DeleteAnalysis"/> a single tree
/// removal.
/// </summary>
public sealed class FileMediaStore : IMediaFileStore
{
    private readonly Func<string> _rootProvider;

    public FileMediaStore(Func<string> rootProvider)
    {
        _rootProvider = rootProvider;
    }

    private string AnalysisDir(Guid analysisId) => Path.Combine(_rootProvider(), analysisId.ToString("N"));

    /// <summary>Extensions are derived from allow-listed content types, but
    /// they end up in this filename — re-validate defensively so a corrupt
    /// database row can never escape the analysis directory.</summary>
    private static readonly Regex SafeExtension = new("^[A-Za-z0-9]{1,8}$", RegexOptions.Compiled);

    private string PathFor(Guid analysisId, Guid mediaId, string extension)
    {
        // The extension must be 1 to 8 ASCII letters or digits. "jpg" passes, while "../x" or ""
        // throws, so no dot or path separator reaches the filename.
        if (!SafeExtension.IsMatch(extension))
        {
            throw new ArgumentException($"Unsafe media file extension '{extension}'.", nameof(extension));
        }
        return Path.Combine(AnalysisDir(analysisId), $"{mediaId:N}.{extension}");
    }

    public async Task<long> SaveAsync(Guid analysisId, Guid mediaId, string extension, Stream content)
    {
        Directory.CreateDirectory(AnalysisDir(analysisId));
        var path = PathFor(analysisId, mediaId, extension);
        // File.Create truncates any existing file for the same ids, so saving again replaces it.
        // The size is read from disk after the stream is closed.
        await using (var fs = File.Create(path))
        {
            await content.CopyToAsync(fs);
        }
        return new FileInfo(path).Length;
    }

    public bool Exists(MediaItem item) => File.Exists(GetPath(item));

    public Stream OpenRead(MediaItem item) => File.OpenRead(GetPath(item));

    public string GetPath(MediaItem item) => PathFor(item.AnalysisId, item.Id, item.FileExtension!);

    public void Delete(MediaItem item)
    {
        var path = GetPath(item);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    public void DeleteAnalysis(Guid analysisId)
    {
        var dir = AnalysisDir(analysisId);
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    public long GetTotalSize(Guid analysisId)
    {
        var dir = AnalysisDir(analysisId);
        if (!Directory.Exists(dir))
        {
            return 0;
        }
        // Only files directly inside the analysis directory are summed. Subdirectories are not
        // enumerated.
        return new DirectoryInfo(dir).EnumerateFiles().Sum(f => f.Length);
    }
}
