/*
 * Front for analysis attachments that ties together the metadata store, the local file store, the
 * upload queue and the remote API. A capture is built into a MediaItem, its temp file is copied
 * into the file store and deleted, the record is saved, Changed fires, and a background upload
 * starts without being awaited. Deletes remove both file and record. EnsureLocalAsync downloads an
 * uploaded item whose local file is missing.
 */
using CyteMex.UI.Services.Demo;
using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// <summary>Фасад работы с вложениями анализа: съёмка, хранение, удаление и выгрузка.</summary>
public sealed class MediaService
{
    private readonly IMediaStore _store;
    private readonly IMediaFileStore _files;
    private readonly MediaUploadService _uploads;
    private readonly IMediaApi _api;
    private readonly IDeviceInfo _device;
    private readonly DemoLimits _demoLimits;
    private readonly IDemoActivityLogger _actLog;
    private readonly MediaCaptureOptions _options;

    public MediaService(IMediaStore store, IMediaFileStore files, MediaUploadService uploads,
                        IMediaApi api, IDeviceInfo device,
                        DemoLimits demoLimits, IDemoActivityLogger actLog, MediaCaptureOptions options)
    {
        _store = store; _files = files; _uploads = uploads;
        _api = api; _device = device;
        _demoLimits = demoLimits; _actLog = actLog; _options = options;
    }

    public event Action? Changed;

    public MediaUploadService Uploads => _uploads;
    /// <summary>Настройки съёмки вложений.</summary>
    public MediaCaptureOptions Options => _options;
    /// <summary>
    /// A non-null demo override wins. For example, with no override and options at 60, the result
    /// is 60.
    /// </summary>
    public int MaxVideoSeconds => _demoLimits.MaxVideoSecondsOverride ?? _options.MaxVideoSeconds;

    /// <summary>Достигнут ли лимит вложений в демо-режиме? Далее вложения запрещены.</summary>
    public bool MediaFull(int currentCount) => _demoLimits.MediaFull(currentCount);

    public IReadOnlyList<MediaItem> ForAnalysis(Guid analysisId) => _store.GetForAnalysis(analysisId);
    public IReadOnlyList<MediaItem> ForAnchor(Guid analysisId, Guid anchorId) => _store.GetForAnchor(analysisId, anchorId);
    public MediaItem? Get(Guid id) => _store.Get(id);

    public long TotalSize(Guid analysisId) => _files.GetTotalSize(analysisId);

    public bool IsLocal(MediaItem item) => _files.Exists(item);
    public string? PathFor(MediaItem item) => _files.GetPath(item);

    /// <summary>Сохранить снятое фото/видео локально и запустить фоновую выгрузку.</summary>
    public async Task<MediaItem> AddCapturedAsync(MediaMethod method, Guid analysisId,
        MediaAnchorKind anchorKind, Guid? anchorId, MediaCaptureResult capture)
    {
        var item = new MediaItem
        {
            Id = Guid.NewGuid(),
            Method = method,
            AnalysisId = analysisId,
            AnchorKind = anchorKind,
            AnchorId = anchorId,
            Kind = capture.Kind,
            ContentType = capture.ContentType,
            FileExtension = capture.FileExtension,
            Width = capture.Width,
            Height = capture.Height,
            DurationSeconds = capture.DurationSeconds,
            CapturedUtc = DateTime.UtcNow,
            DeviceId = _device.DeviceId,
            ThumbnailJpegBase64 = Convert.ToBase64String(capture.ThumbnailJpeg),
        };

        // The temp file is deleted in finally even when copying fails. The exception then
        // propagates before Save, so no record is written for a file that was never stored.
        try
        {
            await using var tmp = File.OpenRead(capture.TempFilePath);
            // SizeBytes is the count returned by the file store, not a value taken from the
            // capture.
            item.SizeBytes = await _files.SaveAsync(analysisId, item.Id, item.FileExtension, tmp);
        }
        finally { File.Delete(capture.TempFilePath); }

        _store.Save(item);
        _actLog.Log("media", capture.Kind == MediaKind.Video ? "video" : "photo");
        Changed?.Invoke();

        // Runs without force, so the upload honours pause, the Wi-Fi rule and backoff. The item is
        // returned before any upload finishes.
        _ = RunUploadsSafely();
        return item;
    }

    /// <summary>Немедленно выгрузить одно вложение как из ручного списка на экране результатов.</summary>
    public Task<bool> UploadNowAsync(Guid mediaId) => _uploads.UploadNowAsync(mediaId);

    public Task DeleteAsync(Guid mediaId)
    {
        var item = _store.Get(mediaId);
        // An unknown id is a no-op and raises no Changed.
        if (item is null) return Task.CompletedTask;
        _files.Delete(item);
        _store.Delete(mediaId);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public Task DeleteForAnalysisAsync(Guid analysisId)
    {
        _store.DeleteForAnalysis(analysisId);
        _files.DeleteAnalysis(analysisId);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Убедиться, что файл вложения доступен локально (в т.ч. скачать из облака).</summary>
    public async Task<bool> EnsureLocalAsync(Guid mediaId)
    {
        var item = _store.Get(mediaId);
        if (item is null) return false;
        // A present local file returns true without touching the network.
        if (_files.Exists(item)) return true;
        // An item that is missing locally and was never uploaded has no remote copy to fetch.
        if (!item.Uploaded) return false;

        await using var stream = await _api.DownloadAsync(item.Id);
        // A null download yields false and no Changed.
        if (stream is null) return false;
        // The downloaded bytes are saved without updating SizeBytes or the stored record.
        await _files.SaveAsync(item.AnalysisId, item.Id, item.FileExtension, stream);
        Changed?.Invoke();
        return true;
    }

    private async Task RunUploadsSafely()
    {
        // Exceptions are swallowed because nobody awaits this task, which keeps them from
        // surfacing as unobserved.
        try { await _uploads.RunAsync(); } catch { /* выгрузка — в фоне */ }
    }
}
