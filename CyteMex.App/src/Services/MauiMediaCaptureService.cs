using Soltelix.Core.Media;
using CyteMex.UI.Services;

namespace CyteMex.App.Services;

/// <summary>Captures through the native camera page, shown modally over the web view.</summary>
public sealed class MauiMediaCaptureService(MediaCaptureOptions options) : IMediaCaptureService
{
    /// <summary>The page offers photo and video; the result is null when the user cancels.</summary>
    public async Task<MediaCaptureResult> CaptureAsync(MediaKind kind)
    {
        var page = await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var camera = new CameraPage(options);
            await Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(camera);
            return camera;
        });
        return (await page.Result)!;
    }
}
