using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// Captures one photo or one short video.
public interface IMediaCaptureService
{
    /// <summary>
    /// One capture of the requested kind per call.
    /// </summary>
    Task<MediaCaptureResult> CaptureAsync(MediaKind kind);
}
