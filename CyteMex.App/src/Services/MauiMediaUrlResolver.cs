using Soltelix.Core.Media;
using CyteMex.UI.Services;

namespace CyteMex.App.Services;

/// <summary>
/// The page address of a stored capture: its place under the media folder, which
/// <see cref="MediaBlazorWebView"/> serves under "media/".
/// </summary>
public sealed class MauiMediaUrlResolver(IMediaFileStore files) : IMediaUrlResolver
{
    public string? UrlFor(MediaItem item)
    {
        if (!files.Exists(item)) return null;
        var relative = Path.GetRelativePath(MediaBlazorWebView.MediaRoot, files.GetPath(item));
        return $"{MediaBlazorWebView.MediaPath}/{relative.Replace(Path.DirectorySeparatorChar, '/')}";
    }
}
