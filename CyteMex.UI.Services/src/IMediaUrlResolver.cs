using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// Maps one stored media item to a URL an image control can try to load, or
/// null when this item isn't reachable.
public interface IMediaUrlResolver
{
    /// <summary>
    /// Null means there is no URL to try for this item.
    /// </summary>
    string? UrlFor(MediaItem item);
}
