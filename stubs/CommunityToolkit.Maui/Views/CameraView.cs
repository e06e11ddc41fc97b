// Stands in for CommunityToolkit.Maui.Views.CameraView: one front camera whose frames are drawn, not filmed.
using System.Text;
using CommunityToolkit.Maui.Core;
using SkiaSharp;

namespace CommunityToolkit.Maui.Views;

public class CameraView : View
{
    private const int FrameWidth = 640, FrameHeight = 480;
    private static readonly IReadOnlyList<CameraInfo> Cameras = [new(CameraPosition.Front)];

    private Stream? _recording;
    private DateTime _recordingStart;

    public CameraInfo? SelectedCamera { get; set; }

    public Task<IReadOnlyList<CameraInfo>> GetAvailableCameras(CancellationToken token) => Task.FromResult(Cameras);

    /// <summary>A JPEG of the current frame.</summary>
    public Task<Stream> CaptureImage(CancellationToken token)
    {
        _ = SelectedCamera ?? throw new InvalidOperationException("No camera selected.");
        return Task.FromResult<Stream>(new MemoryStream(Frame(DateTime.UtcNow)));
    }

    public Task StartVideoRecording(Stream stream, CancellationToken token)
    {
        if (SelectedCamera is null) throw new InvalidOperationException("No camera selected.");
        _recording = stream;
        _recordingStart = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the recording into the stream given at the start: an MP4 file-type box and a data box
    /// holding one frame for each second recorded (at least one).
    /// </summary>
    public async Task StopVideoRecording(CancellationToken token)
    {
        if (_recording is null || SelectedCamera is null) return;
        var stream = _recording;
        _recording = null;
        var seconds = Math.Max(1, (int)(DateTime.UtcNow - _recordingStart).TotalSeconds);
        var frames = Enumerable.Range(0, seconds).Select(i => Frame(_recordingStart.AddSeconds(i))).ToList();
        await stream.WriteAsync(Box("ftyp", [.. Encoding.ASCII.GetBytes("isom"), 0, 0, 2, 0, .. Encoding.ASCII.GetBytes("isommp41")]), token);
        await stream.WriteAsync(Box("mdat", frames.SelectMany(f => f).ToArray()), token);
        await stream.FlushAsync(token);
    }

    /// <summary>The drawn frames need no preview to be paused or resumed.</summary>
    public void StopCameraPreview() { }

    public Task StartCameraPreview(CancellationToken token) => Task.CompletedTask;

    private static byte[] Box(string type, byte[] body)
    {
        var size = 8 + body.Length;
        return [(byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size, .. Encoding.ASCII.GetBytes(type), .. body];
    }

    /// <summary>A drawn frame whose colours follow the clock, so every capture differs.</summary>
    private static byte[] Frame(DateTime at)
    {
        using var bitmap = new SKBitmap(FrameWidth, FrameHeight);
        using (var canvas = new SKCanvas(bitmap))
        {
            var hue = (float)(at.TimeOfDay.TotalSeconds * 12 % 360);
            using var paint = new SKPaint
            {
                Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(FrameWidth, FrameHeight),
                    [SKColor.FromHsl(hue, 60, 55), SKColor.FromHsl((hue + 120) % 360, 60, 35)], SKShaderTileMode.Clamp)
            };
            canvas.DrawRect(0, 0, FrameWidth, FrameHeight, paint);
            using var dot = new SKPaint { Color = SKColors.White.WithAlpha(200), IsAntialias = true };
            canvas.DrawCircle(FrameWidth / 2f, FrameHeight / 2f, 60 + at.Second, dot);
        }
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        return data.ToArray();
    }
}
