using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// <summary>Capture limits and output quality.</summary>
public sealed class MediaCaptureOptions
{
    /// <summary>
    /// Sizes are in pixels and video length is in seconds.
    /// </summary>
    public int MaxVideoSeconds { get; set; } = 60;
    public int MaxVideoHeight { get; set; } = 720;
    public int PhotoMaxDimension { get; set; } = 2560;
    public int PhotoJpegQuality { get; set; } = 85;
    public int ThumbnailDimension { get; set; } = 200;
    public int ThumbnailJpegQuality { get; set; } = 60;
}

/// <summary>
/// One captured media item: the temp file, its thumbnail (JPEG bytes) and encoding facts.
/// </summary>
public sealed class MediaCaptureResult
{
    public required MediaKind Kind { get; init; }
    public required string TempFilePath { get; init; }
    public required string ContentType { get; init; }
    public required string FileExtension { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public double DurationSeconds { get; init; }
    /// <summary>
    /// This is empty rather than null when no thumbnail is set. Width, Height and DurationSeconds
    /// stay 0 unless set.
    /// </summary>
    public byte[] ThumbnailJpeg { get; init; } = [];
}
