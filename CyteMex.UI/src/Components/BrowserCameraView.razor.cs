/*
 * Renders a camera overlay whose preview, photo capture and video recording are run by a
 * JavaScript module that is imported after the first render. Photos and videos take the same path:
 * a module call prepares a blob and returns metadata, the blob is streamed to a temp file, the
 * thumbnail is read into memory, and a MediaCaptureResult is sent to OnCaptured. _busy stops
 * module calls from overlapping, _recording chooses which button bar is shown, and a one-second
 * timer counts down and stops recording at the limit. Any failure replaces the controls with an
 * error message and a close button.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Soltelix.Core.Media;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Live camera capture for the browser — MediaDevices/getUserMedia
/// driven by an ES module (BrowserCameraView.razor.js). Hands a MediaCaptureResult
/// (temp file + JPEG thumbnail) back to the form. Permissions: getUserMedia requires
/// a secure context (https or localhost) — browsers prompt on first use.
/// </summary>
public class BrowserCameraView : ComponentBase, IAsyncDisposable
{
    [Inject] LocService Loc { get; set; } = null!;
    [Inject] IJSRuntime JS { get; set; } = null!;

    [Parameter] public EventCallback<MediaCaptureResult> OnCaptured { get; set; }
    [Parameter] public EventCallback OnCancelled { get; set; }
    [Parameter] public MediaCaptureOptions Options { get; set; } = new();
    /// <summary>
    /// Starting value of the countdown: with 60 the timer ticks 60 times before StopRecording runs.
    /// With 0 or less, the first tick already gives _remaining &lt;= 0, so recording stops after
    /// about one second.
    /// </summary>
    [Parameter] public int MaxVideoSeconds { get; set; } = 60;

    /// <summary>
    /// Set only by the import in OnAfterRenderAsync; the handlers use it with ! and rely on that
    /// import having succeeded.
    /// </summary>
    IJSObjectReference? _module;
    ElementReference _video;
    /// <summary>
    /// _busy disables the buttons while a module call is pending; _recording swaps the idle bar for
    /// the stop button and the countdown.
    /// </summary>
    bool _recording, _busy;
    int _cameraCount;
    int _remaining;
    string? _error;
    System.Timers.Timer? _timer;
    /// <summary>
    /// UTC time taken after startRecording returns, used later to compute DurationSeconds.
    /// </summary>
    DateTime _recordStart;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "media-cam-backdrop");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "media-cam");
        // An error replaces the whole view, so the video element and all capture buttons are gone
        // and no further capture can start.
        if (_error is not null)
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "media-cam-error");
            builder.AddContent(6, _error);
            builder.CloseElement();
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "class", "mma-btn");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(10, Loc["media.close"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(11, "video");
            builder.AddAttribute(12, "class", "media-cam-preview");
            builder.AddAttribute(13, "playsinline");
            builder.AddAttribute(14, "muted");
            // Keeps the video element so OnAfterRenderAsync can pass it to the module's start
            // function; _error is null on first render, so the element exists then.
            builder.AddElementReferenceCapture(15, element => _video = element);
            builder.CloseElement();

            if (_recording)
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "media-cam-countdown");
                builder.AddContent(18, _remaining);
                builder.AddContent(19, "s");
                builder.CloseElement();
            }

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "media-cam-bar");
            if (!_recording)
            {
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "class", "mma-btn");
                builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                builder.AddContent(25, Loc["media.close"]);
                builder.CloseElement();

                // The camera count comes from the start call, so the switch button appears only
                // after that call returns and reports more than one camera.
                if (_cameraCount > 1)
                {
                    builder.OpenElement(26, "button");
                    builder.AddAttribute(27, "class", "mma-btn");
                    builder.AddAttribute(28, "title", Loc["media.switchCamera"]);
                    builder.AddAttribute(29, "disabled", _busy);
                    builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchCamera));
                    builder.AddMarkupContent(31, "🔄");
                    builder.CloseElement();
                }

                builder.OpenElement(32, "button");
                builder.AddAttribute(33, "class", "mma-btn mma-btn-primary");
                builder.AddAttribute(34, "disabled", _busy);
                builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TakePhoto));
                builder.AddContent(36, Loc["media.takePhoto"]);
                builder.CloseElement();

                builder.OpenElement(37, "button");
                builder.AddAttribute(38, "class", "mma-btn mma-btn-primary");
                builder.AddAttribute(39, "disabled", _busy);
                builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartRecording));
                builder.AddContent(41, Loc["media.recordVideo"]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(42, "button");
                builder.AddAttribute(43, "class", "mma-btn mma-btn-primary media-cam-stop");
                builder.AddAttribute(44, "disabled", _busy);
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopRecording));
                builder.AddContent(46, Loc["media.stop"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render counts, because the video element must already be in the DOM
        // before the module can attach the stream to it.
        if (!firstRender) return;
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/CyteMex.UI/Components/BrowserCameraView.razor.js");
            // Options.MaxVideoHeight is passed to start along with the element; any failure here,
            // including the import or a refused permission, ends in the permissionDenied message.
            var meta = await _module.InvokeAsync<StartMeta>("start", _video, Options.MaxVideoHeight);
            _cameraCount = meta.CameraCount;
            // OnAfterRenderAsync does not re-render by itself, so this call is what shows the
            // switch button or the error.
            StateHasChanged();
        }
        catch
        {
            _error = Loc["media.permissionDenied"];
            StateHasChanged();
        }
    }

    async Task SwitchCamera()
    {
        if (_busy || _recording) return;
        _busy = true;
        // Renders at once so the buttons are disabled during the switch; the returned StartMeta is
        // discarded, so _cameraCount stays as first reported.
        StateHasChanged();
        try
        {
            await _module!.InvokeAsync<StartMeta>("switchCamera");
        }
        catch
        {
            _error = Loc["media.camError"];
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    async Task TakePhoto()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            // takePhoto must finish first so that the module holds the new photo and thumbnail
            // blobs that the next two calls read.
            var meta = await _module!.InvokeAsync<PhotoMeta>("takePhoto",
                Options.PhotoMaxDimension, Options.PhotoJpegQuality,
                Options.ThumbnailDimension, Options.ThumbnailJpegQuality);
            var tempPath = await SaveTempFrom("getLastPhotoBlob", "jpg");
            var thumb = await ReadAllFrom("getLastThumbBlob");
            // On success _busy stays true, so the controls remain disabled after the result is
            // handed over.
            await OnCaptured.InvokeAsync(new MediaCaptureResult
            {
                Kind = MediaKind.Photo,
                TempFilePath = tempPath,
                ContentType = "image/jpeg",
                FileExtension = "jpg",
                ThumbnailJpeg = thumb,
                Width = meta.Width,
                Height = meta.Height
            });
        }
        catch
        {
            _error = Loc["media.camError"];
            _busy = false;
            StateHasChanged();
        }
    }

    async Task StartRecording()
    {
        if (_busy || _recording) return;
        _busy = true;
        try
        {
            await _module!.InvokeVoidAsync("startRecording");
            _recording = true;
            _remaining = MaxVideoSeconds;
            _recordStart = DateTime.UtcNow;
            _timer = new System.Timers.Timer(1000);
            // Elapsed runs on a thread-pool thread, so each tick goes through InvokeAsync onto the
            // renderer's dispatcher. With MaxVideoSeconds 60, the 60th tick brings _remaining to 0
            // and calls StopRecording.
            _timer.Elapsed += async (_, _) =>
            {
                _remaining--;
                if (_remaining <= 0)
                    await InvokeAsync(StopRecording);
                else
                    await InvokeAsync(StateHasChanged);
            };
            _timer.Start();
            // Cleared only after the timer is running, so Stop becomes usable once recording has
            // really begun.
            _busy = false;
        }
        catch
        {
            _error = Loc["media.camError"];
            _busy = false;
            StateHasChanged();
        }
    }

    async Task StopRecording()
    {
        // While busy it returns before touching the timer, so the timer keeps ticking.
        if (_busy) return;
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
        // The timer is released before this check, so it is cleaned up even when no recording is
        // active.
        if (!_recording) return;
        _busy = true;
        // Cleared before the await, so the next render shows the idle bar while the video is being
        // transferred.
        _recording = false;
        try
        {
            var meta = await _module!.InvokeAsync<VideoMeta>("stopRecording",
                Options.ThumbnailDimension, Options.ThumbnailJpegQuality);
            // Any MIME type containing "mp4", such as "video/mp4;codecs=avc1", gives mp4; anything
            // else, such as "video/webm", gives webm.
            var ext = meta.MimeType.Contains("mp4") ? "mp4" : "webm";
            var tempPath = await SaveTempFrom("getLastVideoBlob", ext);
            var thumb = await ReadAllFrom("getLastThumbBlob");
            await OnCaptured.InvokeAsync(new MediaCaptureResult
            {
                Kind = MediaKind.Video,
                TempFilePath = tempPath,
                ContentType = meta.MimeType,
                FileExtension = ext,
                ThumbnailJpeg = thumb,
                Width = meta.Width,
                Height = meta.Height,
                DurationSeconds = (DateTime.UtcNow - _recordStart).TotalSeconds
            });
        }
        catch
        {
            _error = Loc["media.camError"];
            _busy = false;
            StateHasChanged();
        }
    }

    async Task<string> SaveTempFrom(string jsFunction, string ext)
    {
        // Streams a module blob to a new temp file and returns its path; the component never
        // deletes the file, leaving it to whoever receives TempFilePath.
        await using var blob = await _module!.InvokeAsync<IJSStreamReference>(jsFunction);
        var path = Path.Combine(Path.GetTempPath(), "soltelix-cap-" + Guid.NewGuid().ToString("N") + "." + ext);
        // Blobs over 200 MiB make the stream throw; the caller catches this and shows camError.
        await using var source = await blob.OpenReadStreamAsync(200 * 1024 * 1024);
        await using var target = File.Create(path);
        await source.CopyToAsync(target);
        return path;
    }

    async Task<byte[]?> ReadAllFrom(string jsFunction)
    {
        await using var blob = await _module!.InvokeAsync<IJSStreamReference>(jsFunction);
        // Caps the thumbnail at 5 MiB; the result is always a new array, never null.
        await using var s = await blob.OpenReadStreamAsync(5 * 1024 * 1024);
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms);
        return ms.ToArray();
    }

    async Task Cancel() => await OnCancelled.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        // Stops the countdown so no tick calls into the component after it has been torn down.
        _timer?.Stop();
        _timer?.Dispose();
        if (_module is not null)
        {
            try
            {
                await _module.InvokeVoidAsync("dispose");
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
        }
    }

    /// <summary>
    /// Receives the JSON object returned by the module, with properties matched by name; here only
    /// CameraCount is read.
    /// </summary>
    sealed record StartMeta(int Width, int Height, int CameraCount);

    sealed record PhotoMeta(int Width, int Height);

    sealed record VideoMeta(string MimeType, int Width, int Height);
}
