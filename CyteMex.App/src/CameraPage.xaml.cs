/*
 * Modal page for taking a photo or recording a video, reviewing it, then retaking, confirming or
 * cancelling; the outcome is handed out once through Result. OnAppearing picks a camera, OnPhoto
 * or OnVideo writes the capture to a unique file in the cache directory, and ShowPreview switches
 * to review mode. From review, OnRetake discards the file and returns to live view, while
 * OnConfirm passes the file to MauiCaptureFinisher and completes Result with what it returns.
 * OnCancel and the back button delete any file and complete Result with null. Handlers swallow
 * exceptions; the video handlers also undo partial state.
 */
using Soltelix.Core.Media;
using CyteMex.UI.Services;

using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;

namespace CyteMex.App;

public partial class CameraPage : ContentPage
{
    private readonly MediaCaptureOptions _options;
    /// <summary>
    /// Completed through TrySetResult, so only the first of confirm, cancel or a failure sets the
    /// value; later calls are ignored.
    /// </summary>
    private readonly TaskCompletionSource<MediaCaptureResult?> _tcs = new();
    /// <summary>
    /// Path of the current capture; each capture gets a new name and retake or cancel deletes the
    /// file.
    /// </summary>
    private string? _tempPath;
    private MediaKind _kind;
    /// <summary>
    /// Non-null only while a recording is open; OnCancel takes it as the sign that recording must
    /// be stopped.
    /// </summary>
    private FileStream? _recordingStream;
    private System.Timers.Timer? _timer;
    private int _remaining;
    private IReadOnlyList<CameraInfo> _cameras = [];
    private int _cameraIndex;
    private DateTime _recordStart;

    public CameraPage(MediaCaptureOptions options)
    {
        _options = options;
        InitializeComponent();
    }

    public Task<MediaCaptureResult?> Result => _tcs.Task;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing runs on every reappearance; once cameras are loaded they are kept, but an
        // empty list is queried again next time.
        if (_cameras.Count > 0) return;

        try
        {
            _cameras = await Camera.GetAvailableCameras(CancellationToken.None);
            if (_cameras.Count == 0) return;

            _cameraIndex = 0;
            // Prefers the first front-facing camera, otherwise index 0; for [rear, front] the
            // index becomes 1.
            for (var i = 0; i < _cameras.Count; i++)
            {
                if (_cameras[i].Position == CameraPosition.Front)
                {
                    _cameraIndex = i;
                    break;
                }
            }

            Camera.SelectedCamera = _cameras[_cameraIndex];
            SwitchBtn.IsVisible = _cameras.Count > 1;
        }
        catch (Exception)
        {
        }
    }

    private void OnSwitchCamera(object? sender, EventArgs e)
    {
        if (_cameras.Count <= 1) return;
        // Cycles through cameras; with three, index 2 wraps to 0.
        _cameraIndex = (_cameraIndex + 1) % _cameras.Count;
        Camera.SelectedCamera = _cameras[_cameraIndex];
    }

    private bool HasMultipleCameras => _cameras.Count > 1;

    private async void OnPhoto(object? sender, EventArgs e)
    {
        try
        {
            using var stream = await Camera.CaptureImage(CancellationToken.None);
            _kind = MediaKind.Photo;
            _tempPath = Path.Combine(FileSystem.CacheDirectory, $"cap-{Guid.NewGuid():N}.jpg");
            await using (var fs = File.Create(_tempPath))
            {
                await stream.CopyToAsync(fs);
            }
            ShowPreview();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Inicia grabación de video.</summary>
    private async void OnVideo(object? sender, EventArgs e)
    {
        try
        {
            _kind = MediaKind.Video;
            _tempPath = Path.Combine(FileSystem.CacheDirectory, $"cap-{Guid.NewGuid():N}.mp4");
            // The file stream is opened before recording starts and stays open until StopRecording
            // or OnCancel disposes it.
            _recordingStream = File.Create(_tempPath);
            _recordStart = DateTime.UtcNow;

            await Camera.StartVideoRecording(_recordingStream, CancellationToken.None);
            // The countdown is only set up after StartVideoRecording has succeeded.
            _remaining = _options.MaxVideoSeconds;
            Countdown.IsVisible = true;
            Countdown.Text = $"{_remaining}s";
            PhotoBtn.IsVisible = VideoBtn.IsVisible = false;
            SwitchBtn.IsVisible = false;
            StopBtn.IsVisible = true;
            // System.Timers ticks on a worker thread, so updates are posted to the main thread;
            // with MaxVideoSeconds 10, the tenth tick reaches 0 and stops recording.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += (_, _) => MainThread.BeginInvokeOnMainThread(() =>
            {
                _remaining--;
                Countdown.Text = $"{_remaining}s";
                if (_remaining <= 0) OnStop(this, EventArgs.Empty);
            });
            _timer.Start();
        }
        catch (Exception)
        {
            // Undoes partial setup: timer, open stream and partial file, then restores the initial
            // buttons.
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;

            if (_recordingStream is not null)
            {
                await _recordingStream.DisposeAsync();
                _recordingStream = null;
            }

            if (_tempPath is not null && File.Exists(_tempPath))
                File.Delete(_tempPath);

            Countdown.IsVisible = false;
            StopBtn.IsVisible = false;
            PhotoBtn.IsVisible = VideoBtn.IsVisible = true;
            SwitchBtn.IsVisible = HasMultipleCameras;
        }
    }

    private async void OnStop(object? sender, EventArgs e)
    {
        try
        {
            await StopRecording();
        }
        catch (Exception)
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;

            if (_recordingStream is not null)
            {
                await _recordingStream.DisposeAsync();
                _recordingStream = null;
            }

            Countdown.IsVisible = false;
        }
    }

    private async Task StopRecording()
    {
        // The timer is stopped before awaiting so no further tick can trigger another stop
        // meanwhile.
        _timer?.Stop();
        _timer?.Dispose();
        _timer = null;
        Countdown.IsVisible = false;

        // The stream is disposed only after the camera has stopped writing to it.
        await Camera.StopVideoRecording(CancellationToken.None);
        if (_recordingStream is not null)
            await _recordingStream.DisposeAsync();
        _recordingStream = null;

        ShowPreview();
    }

    private void ShowPreview()
    {
        // Live preview halts during review and OnRetake restarts it; only photos are shown in the
        // Preview image.
        Camera.StopCameraPreview();
        if (_kind == MediaKind.Photo)
        {
            Preview.Source = ImageSource.FromFile(_tempPath!);
            Preview.IsVisible = true;
        }

        PhotoBtn.IsVisible = VideoBtn.IsVisible = StopBtn.IsVisible = SwitchBtn.IsVisible = false;
        RetakeBtn.IsVisible = ConfirmBtn.IsVisible = true;
    }

    private async void OnRetake(object? sender, EventArgs e)
    {
        try
        {
            if (_tempPath is not null && File.Exists(_tempPath))
                File.Delete(_tempPath);

            Preview.IsVisible = false;
            RetakeBtn.IsVisible = ConfirmBtn.IsVisible = false;
            PhotoBtn.IsVisible = VideoBtn.IsVisible = true;
            SwitchBtn.IsVisible = HasMultipleCameras;

            await Camera.StartCameraPreview(CancellationToken.None);
        }
        catch (Exception)
        {
        }
    }

    private async void OnConfirm(object? sender, EventArgs e)
    {
        try
        {
            // Measured from recording start to the moment of confirming, so review time counts:
            // start at 0s, stop at 8s, confirm at 12s gives 12.
            var durationSec = _kind == MediaKind.Video ? (DateTime.UtcNow - _recordStart).TotalSeconds : 0;
            var result = await Services.MauiCaptureFinisher.Finish(_kind, _tempPath!, _options, durationSec);
            _tcs.TrySetResult(result);
            await Navigation.PopModalAsync();
        }
        catch (Exception)
        {
            // Any failure still closes the page and gives the caller null.
            _tcs.TrySetResult(null);
            await Navigation.PopModalAsync();
        }
    }

    /// <summary>Cierra el diálogo sin devolver una captura.</summary>
    private async void OnCancel(object? sender, EventArgs e)
    {
        try
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
            // An open stream means recording may still be running, so it is stopped first and
            // errors from that are ignored.
            if (_recordingStream is not null)
            {
                try
                {
                    await Camera.StopVideoRecording(CancellationToken.None);
                }
                catch
                {
                    // La cámara pudo no estar grabando.
                }

                await _recordingStream.DisposeAsync();
                _recordingStream = null;
            }

            if (_tempPath is not null && File.Exists(_tempPath))
                File.Delete(_tempPath);
            
            _tcs.TrySetResult(null);
            await Navigation.PopModalAsync();
        }
        catch
        {
            // Even if closing fails, Result is completed so the awaiting caller is not left
            // waiting.
            _tcs.TrySetResult(null);
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // Routes the back button through OnCancel so cleanup and the null result happen; returning
        // true suppresses default back navigation.
        OnCancel(this, EventArgs.Empty);
        return true;
    }
}
