using Soltelix.Core.Media;
using CyteMex.UI.Services;
using SkiaSharp;

namespace CyteMex.App.Services;

/// <summary>
/// Turns a raw capture file into a <see cref="MediaCaptureResult"/>: a photo is scaled down to
/// <see cref="MediaCaptureOptions.PhotoMaxDimension"/> and re-encoded in place, and gets a JPEG
/// thumbnail; a video is kept as recorded, with its duration.
/// </summary>
public static class MauiCaptureFinisher
{
    public static Task<MediaCaptureResult?> Finish(MediaKind kind, string tempPath, MediaCaptureOptions options, double durationSec)
    {
        if (kind == MediaKind.Video)
        {
            return Task.FromResult<MediaCaptureResult?>(new MediaCaptureResult
            {
                Kind = MediaKind.Video,
                TempFilePath = tempPath,
                ContentType = "video/mp4",
                FileExtension = "mp4",
                DurationSeconds = durationSec
            });
        }

        return Task.Run<MediaCaptureResult?>(() =>
        {
            using var original = SKBitmap.Decode(tempPath) ?? throw new InvalidDataException("The capture is not an image.");
            using var photo = Fit(original, options.PhotoMaxDimension);
            File.WriteAllBytes(tempPath, Jpeg(photo, options.PhotoJpegQuality));
            using var thumbnail = Fit(original, options.ThumbnailDimension);
            return new MediaCaptureResult
            {
                Kind = MediaKind.Photo,
                TempFilePath = tempPath,
                ContentType = "image/jpeg",
                FileExtension = "jpg",
                Width = photo.Width,
                Height = photo.Height,
                ThumbnailJpeg = Jpeg(thumbnail, options.ThumbnailJpegQuality)
            };
        });
    }

    /// <summary>Scales so the longer side is at most <paramref name="maxDimension"/>; never enlarges.</summary>
    private static SKBitmap Fit(SKBitmap source, int maxDimension)
    {
        var scale = Math.Min(1.0, (double)maxDimension / Math.Max(source.Width, source.Height));
        var size = new SKImageInfo(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
        return source.Resize(size, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }

    private static byte[] Jpeg(SKBitmap bitmap, int quality)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }
}
