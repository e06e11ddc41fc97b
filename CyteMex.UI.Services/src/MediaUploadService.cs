using CyteMex.UI.Services.Demo;
using Soltelix.Core.Media;

namespace CyteMex.UI.Services;

/// <summary>Прогресс выполняющейся сейчас выгрузки. Новое значение (record)
/// создаётся при каждом пересчёте счётчика; равенство по полям не даёт
/// подписчикам дёргать перерисовку, когда значение не изменилось.</summary>
public sealed record UploadProgress(Guid MediaId, long SentBytes, long TotalBytes, int Index, int Count)
{
    /// <summary>Доля выгруженного в процентах для полосы прогресса.</summary>
    public int Percent => TotalBytes > 0
        ? (int)Math.Clamp(SentBytes * 100 / TotalBytes, 0, 100) : 0;
}

/// <summary>Шапка очереди выгрузки: всё, что нужно показать цифрами. Составляется
/// одним запросом, чтобы индикатор не ходил за «сколько там осталось» несколько
/// раз на каждое обновление экрана. В демо-режиме очередь не ведётся — сводка
/// пустая.</summary>
public sealed record UploadSummary(
    int PendingCount,
    long PendingBytes,
    int FailedCount,
    TransferFailure? LastFailure,
    bool Paused,
    bool WaitingForUnmetered)
{
    /// <summary>
    /// Returned in demo mode, where no queue is kept.
    /// </summary>
    public static readonly UploadSummary Empty = new(0, 0, 0, null, false, false);
}

/// <summary>Очередь фоновой выгрузки вложений («Wi-Fi only по
/// умолчанию»). Фоновая очередь выгружает только при наличии сети и Wi-Fi, либо
/// принудительно по запросу пользователя; файлы уходят по одному. Неудачные
/// попытки откладываются с растущей задержкой.</summary>
public sealed class MediaUploadService
{
    /// <summary>
    /// Allows one upload at a time: RunAsync gives up if it is taken, while UploadNowAsync waits
    /// for it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Бэкофф на каждый файл: сервер может ответить 429/недоступностью, нам
    // не надо на каждом заходе долбить ту же заблокированную
    // точку. Запись в памяти: после перезапуска процесса попытки возобновятся
    // сразу. Доступ под _sync.
    private readonly Lock _sync = new();
    private readonly Dictionary<Guid, (int Count, DateTimeOffset NotBefore, string Error, TransferFailure Failure)> _backoff = [];
    /// <summary>
    /// The delay doubles per failed attempt from 30 s and stops at 10 min. Attempts 1 to 5 wait 30
    /// s, 1, 2, 4 and 8 min; the sixth and later wait 10 min.
    /// </summary>
    private static readonly TimeSpan BaseBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(10);

    private CancellationTokenSource? _userCancel;
    /// <summary>
    /// The UI reads this while the upload callback rewrites it, and each update swaps in a whole
    /// new record.
    /// </summary>
    private volatile UploadProgress? _progress;
    private volatile bool _paused;

    public MediaUploadService(IMediaStore store, IMediaFileStore files, IMediaApi api,
        IConnectivityInfo connectivity, IDeviceInfo device, DemoLimits demoLimits,
        TimeProvider clock)
    {
        _store = store; _files = files; _api = api;
        _connectivity = connectivity; _device = device; _demoLimits = demoLimits;
        _clock = clock;
        StallTimeout = TimeSpan.FromSeconds(90); // выставляется вызывателем, см. StallTimeout
    }

    /// <summary>Сколько выгрузка может молчать (не читать ни байта), прежде чем
    /// считается залипшей. Задаётся снаружи, чтобы юнит-тест мог сократить
    /// без ожидания реальных секунд.</summary>
    public TimeSpan StallTimeout { get; set; }

    private readonly IMediaStore _store;
    private readonly IMediaFileStore _files;
    private readonly IMediaApi _api;
    private readonly IConnectivityInfo _connectivity;
    private readonly IDeviceInfo _device;
    private readonly DemoLimits _demoLimits;
    private readonly TimeProvider _clock;

    /// <summary>id выгружаемого сейчас файла; страница вложений показывает по нему
    /// значок загрузки / индикатор.</summary>
    public Guid? CurrentlyUploading => _progress?.MediaId;

    /// <summary>Текущий ход выгрузки файла, null когда выгрузка не идёт или нечего
    /// выгружать. Один файл за раз, так что хватает одного прогресса.</summary>
    public UploadProgress? Progress => _progress;

    /// <summary>Остановлена ли выгрузка пользователем — кнопкой «Остановить».
    /// Фоновая очередь не запускает выгрузку, пока так; «Начать выгрузку снова»
    /// снимает.</summary>
    public bool Paused => _paused;

    /// <summary>Сводка очереди: число вложений и их байты, сколько из них в
    /// бэкоффе, последний провал, пауза и ожидание Wi-Fi. Для шапки индикатора.</summary>
    public UploadSummary GetSummary()
    {
        if (_demoLimits.Enabled) return UploadSummary.Empty;
        // Only items with a local file count, matching what RunAsync would try.
        var all = _store.GetUploadCandidates(_device.DeviceId).Where(_files.Exists).ToList();
        int backedOff = 0;
        (DateTimeOffset NotBefore, TransferFailure Failure)? lastFail = null;
        lock (_sync)
        {
            foreach (var m in all)
                if (_backoff.TryGetValue(m.Id, out var b))
                {
                    backedOff++;
                    // The failure reported is the one whose retry time is latest.
                    if (lastFail is null || b.NotBefore > lastFail.Value.NotBefore)
                        lastFail = (b.NotBefore, b.Failure);
                }
        }
        return new UploadSummary(
            all.Count,
            all.Sum(p => p.SizeBytes),
            backedOff,
            lastFail?.Failure,
            _paused,
            all.Count > 0 && !_connectivity.IsUnmetered);
    }

    /// <summary>Класс причины последнего провала файла для карточки провала,
    /// null если файл здоров.</summary>
    public TransferFailure? GetLastFailure(Guid mediaId)
    {
        lock (_sync) return _backoff.TryGetValue(mediaId, out var b) ? b.Failure : null;
    }

    /// <summary>Отмена выгрузки пользователем: прерывает то, что сейчас
    /// выгружается, и не даёт фоновой очереди запускаться, пока пауза не снята
    /// через <see cref="RunAsync"/> с force. Прерванные вложения остаются в очереди.</summary>
    public void Cancel()
    {
        // The flag is set before cancelling. The RunAsync loop then stops before the next file,
        // and an UploadOne that has not yet registered its token cancels itself at once.
        _paused = true;
        lock (_sync) _userCancel?.Cancel();
        Changed?.Invoke();
    }

    /// <summary>Изменилось состояние очереди, прогресса или паузы.</summary>
    public event Action? Changed;

    /// <summary>Текст ошибки сбойного/бэкоффового файла для UI (его показывают
    /// под отдельным вложением), null если файл здоров.</summary>
    public string? GetLastError(Guid mediaId)
    {
        lock (_sync) return _backoff.TryGetValue(mediaId, out var b) ? b.Error : null;
    }

    /// <summary>Выгрузить ожидающие вложения по одному; возвращает число
    /// выгруженных. 0 — демо-режим, пауза, нет сети (или Wi-Fi для фона),
    /// выгрузка уже идёт или нечего выгружать. force снимает паузу,
    /// требование Wi-Fi и бэкофф.
    /// </summary>
    public async Task<int> RunAsync(bool force = false)
    {
        if (_demoLimits.Enabled) return 0; // демо-режим: frames/videos не уходят
        // На паузе фоновая очередь тоже спит: сначала «Начать выгрузку снова».
        if (_paused && !force) return 0;
        // «Начать выгрузку снова» снимает паузу.
        if (force && _paused)
        {
            _paused = false;
            Changed?.Invoke();
        }
        if (!_connectivity.IsOnline) return 0;
        if (!force && !_connectivity.IsUnmetered) return 0; // фон только по Wi-Fi
        // A zero timeout returns at once instead of queueing behind a running upload.
        if (!await _gate.WaitAsync(0)) return 0; // выгрузка уже идёт

        try
        {
            int uploaded = 0;
            var pending = _store.GetUploadCandidates(_device.DeviceId);

            var candidateIds = pending.Select(c => c.Id).ToHashSet();
            // Entries for items that are no longer candidates, uploaded or deleted, are dropped so
            // the dictionary does not grow and the summary counts stay right.
            lock (_sync)
                foreach (var k in _backoff.Keys.Where(k => !candidateIds.Contains(k)).ToList())
                    _backoff.Remove(k);
            // Items without a local file are skipped; force also ignores backoff.
            var due = pending.Where(item => _files.Exists(item) && (force || !InBackoff(item.Id))).ToList();
            for (int i = 0; i < due.Count; i++)
            {
                // Checked before each file; the file in flight is aborted through its token by
                // Cancel.
                if (_paused) break; // пользователь остановил выгрузку, оставшееся остаётся
                if (await UploadOne(due[i], i + 1, due.Count, queued: true)) uploaded++;
            }
            return uploaded;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Файл в бэкоффе, и время следующей попытки ещё не наступило.</summary>
    private bool InBackoff(Guid id)
    {
        lock (_sync) return _backoff.TryGetValue(id, out var b) && _clock.GetUtcNow() < b.NotBefore;
    }

    /// <summary>Выгрузить одно вложение сразу (кнопка на экране результатов),
    /// без учёта паузы, Wi-Fi и бэкоффа; дожидается текущей выгрузки.</summary>
    public async Task<bool> UploadNowAsync(Guid mediaId)
    {
        if (_demoLimits.Enabled) return false; // демо-режим: вложения не уходят
        var item = _store.Get(mediaId);
        // Only items captured on this device, not yet uploaded and present locally.
        if (item is null || item.Uploaded || item.DeviceId != _device.DeviceId || !_files.Exists(item)) return false;
        await _gate.WaitAsync();
        try { return await UploadOne(item, 1, 1, queued: false); }
        finally { _gate.Release(); }
    }

    private async Task<bool> UploadOne(MediaItem item, int index, int count, bool queued)
    {
        // Отмена пользователем и залипание — отдельные источники, связанные
        // в один токен и для HTTP, и для чтения, так что пользователь может
        // остановить даже очень длинное видео.
        using var userCancel = new CancellationTokenSource();
        using var stall = new CancellationTokenSource();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(userCancel.Token, stall.Token);
        lock (_sync)
        {
            _userCancel = userCancel;
            // Если пользователь уже остановил, пока мы ждали gate,
            // отменяем сразу, чтобы первое же чтение прервалось.
            if (queued && _paused) userCancel.Cancel();
        }
        var total = item.SizeBytes;
        _progress = new UploadProgress(item.Id, 0, total, index, count);
        Changed?.Invoke();
        try
        {
            // Выгрузка «залипла» = сеть не забирает ни байта дольше StallTimeout.
            // Каждый прочитанный чанк перевооружает таймер в обратном вызове
            // <see cref="ProgressReadStream"/>, так что длинное видео на медленной
            // сети не прерывается, пока данные идут.
            stall.CancelAfter(StallTimeout);
            await using var file = _files.OpenRead(item);
            // The real file length is preferred when the stream can seek; the stored size is the
            // fallback.
            total = file.CanSeek ? file.Length : item.SizeBytes;
            _progress = new UploadProgress(item.Id, 0, total, index, count);
            await using var content = new ProgressReadStream(file, sent =>
            {
                stall.CancelAfter(StallTimeout); // прогресс — значит, сеть жива
                // Changed дёргаем только при смене процента.
                var p = _progress;
                var np = new UploadProgress(item.Id, sent, total, index, count);
                _progress = np;
                // Firing only on a percent change limits Changed to about 100 calls per file,
                // however small the chunks.
                if (p is null || p.Percent != np.Percent) Changed?.Invoke();
            });
            await _api.UploadAsync(item.Id, item.ContentType, content, linked.Token);

            // The item is reread because it may have been deleted during the upload. In that case
            // nothing is saved, but the call still counts as success.
            var stored = _store.Get(item.Id);
            if (stored is not null)
            {
                stored.Uploaded = true;
                // Время из TimeProvider: в тестах — детерминированное фейковое.
                stored.UploadedUtc = _clock.GetUtcNow().UtcDateTime;
                _store.Save(stored);
            }
            lock (_sync) _backoff.Remove(item.Id);
            return true;
        }
        catch (Exception) when (userCancel.IsCancellationRequested)
        {
            // Отмена выгрузки пользователем — это не провал: вложение остаётся
            // в очереди. Бэкофф не трогаем.
            return false;
        }
        catch (Exception ex)
        {
            // Ошибка и причина ведутся отдельно: Error — свободный текст для подсказки на
            // карточке провала, Failure — класс причины, чтобы
            // карточка не парсила текст.
            var failure = TransferFailure.From(ex);
            // A stall timeout lands here because the user token is not cancelled, so it counts as
            // a failure and gets a backoff.
            lock (_sync)
            {
                int attempts = (_backoff.TryGetValue(item.Id, out var prev) ? prev.Count : 0) + 1;
                // The shift is capped at 20 so the tick product cannot overflow a long; the
                // 10-minute cap is reached from the sixth attempt anyway. For example, attempt 3
                // gives 30 s × 4 = 2 min.
                var mult = Math.Min(BaseBackoff.Ticks * (1L << Math.Min(attempts - 1, 20)), MaxBackoff.Ticks);
                _backoff[item.Id] =
                    (attempts, _clock.GetUtcNow() + TimeSpan.FromTicks(mult), ex.Message, failure);
            }
            return false;
        }
        finally
        {
            // Cleared under the lock before the sources are disposed at method exit, so Cancel
            // never hits a disposed source.
            lock (_sync) _userCancel = null;
            // Null means idle, and CurrentlyUploading follows it.
            _progress = null;
            Changed?.Invoke();
        }
    }

    /// <summary>Обёртка потока: считает прочитанные (отправленные в запрос) байты и
    /// сообщает о них, так прогресс не требует вмешательства в HTTP.</summary>
    private sealed class ProgressReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly Action<long> _onProgress;
        private long _sent;

        public ProgressReadStream(Stream inner, Action<long> onProgress)
        {
            _inner = inner;
            _onProgress = onProgress;
        }

        /// <summary>
        /// Zero-byte reads at end of stream are not reported, so they do not rearm the stall timer.
        /// </summary>
        private int Report(int n) { if (n > 0) _onProgress(_sent += n); return n; }

        public override int Read(byte[] buffer, int offset, int count) =>
            Report(_inner.Read(buffer, offset, count));
        public override int Read(Span<byte> buffer) => Report(_inner.Read(buffer));

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            Report(await _inner.ReadAsync(buffer.AsMemory(offset, count), ct));

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
            Report(await _inner.ReadAsync(buffer, ct));

        public override bool CanRead => true;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            // Rewinding resets the counter, so a resent body reports progress from the new
            // position.
            set { _inner.Position = value; _sent = value; }
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => _sent = _inner.Seek(offset, origin);
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        /// <summary>
        /// Disposing the wrapper closes the file too.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
    }
}
