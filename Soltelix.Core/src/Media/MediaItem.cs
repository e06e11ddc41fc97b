/*
 * Holds the record of one capture, not its bytes: which analysis and anchor it hangs on, its
 * format, size and duration, where and when it was taken, and whether it has been uploaded.
 */
namespace Soltelix.Core.Media;

/// <summary>One captured photo or video, attached to an analysis or to an item inside it.</summary>
public sealed class MediaItem
{
    public Guid Id { get; set; }
    public MediaMethod Method { get; set; }
    public Guid AnalysisId { get; set; }
    public MediaAnchorKind AnchorKind { get; set; }
    public Guid? AnchorId { get; set; }
    public MediaKind Kind { get; set; }
    public string ContentType { get; set; } = "";
    public string FileExtension { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public double DurationSeconds { get; set; }
    public DateTime CapturedUtc { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Optional small preview, held as Base64 text of a JPEG.
    /// </summary>
    public string? ThumbnailJpegBase64 { get; set; }
    public long SizeBytes { get; set; }
    public bool Uploaded { get; set; }
    public DateTime? UploadedUtc { get; set; }
}
