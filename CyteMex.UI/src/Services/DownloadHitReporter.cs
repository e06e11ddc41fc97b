using System.Net.Http.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace CyteMex.UI.Services;

/// <summary>
/// Forwards Host downloads to the API ("hosts/downloads") with the shared Host key, so the
/// download stats come from the one that actually saw the request.
///
/// Hits are queued and sent one by one in the background; a failed send drops the hit and logs a
/// warning, with further warnings muted for a minute.
/// </summary>
public sealed class DownloadHitReporter : IDisposable
{
    /// <summary>The API route this sends to.</summary>
    public const string Path = "hosts/downloads";

    // A request counts as a download when it has no range or its range starts at the first byte.
    public static bool CountsAsDownload(string rangeHeader) => string.IsNullOrWhiteSpace(rangeHeader) || rangeHeader.Trim().StartsWith("bytes=0-", StringComparison.OrdinalIgnoreCase);

    // Fragment/remainder/resume refetch bytes after the first successful start; they are the same human
    // download.
    public static bool CountsAsDownload(int statusCode, string rangeHeader) => (statusCode is 200 or 206) && CountsAsDownload(rangeHeader);

    // The wire contract: the Host key travels in its header and the body is exactly
    // these four facts (record = camelCase JSON).
    private sealed record Hit(string Host, string File, string Ip, string UserAgent);
    private readonly HttpClient _http;
    private readonly string _key, _host;
    private readonly ILogger? _log;
    /// <summary>
    /// Holds at most 1000 hits; when full, the oldest queued hit is discarded and TryWrite still
    /// succeeds, so a burst of downloads never blocks a request. SingleReader matches the one pump.
    /// </summary>
    private readonly Channel<Hit> _queue = Channel.CreateBounded<Hit>(new BoundedChannelOptions(1000)
    {
        FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true,
    });

    private readonly CancellationTokenSource _cts = new();

    private readonly Task _pump;
    private DateTime _lastWarningUtc = DateTime.MinValue;
    /// <summary>
    /// Counts hits reported but not yet finished by the pump, whether queued or being sent;
    /// FlushAsync waits on it.
    /// </summary>
    private int _pending;

    public DownloadHitReporter(HttpClient http, string hostKey, string hostName, ILogger<DownloadHitReporter>? log = null)
    {
        _http = http;
        _key = hostKey?.Trim() ?? "";
        _host = hostName;
        _log = log;
        // Without a key no pump is started, and Report returns before touching the queue.
        _pump = Enabled ? Task.Run(() => PumpAsync()) : Task.CompletedTask;
    }

    /// <summary>Whether the host has a Host key to report with (otherwise this silently does nothing).</summary>
    public bool Enabled => _key.Length > 0;

    /// <summary>Queues one Host download for forwarding; never blocks the request that served it.</summary>
    public void Report(string file, string ip, string userAgent)
    {
        if (!Enabled) return;
        // Counted before the write, so the pump's decrement for this hit can never land first and
        // let FlushAsync see zero too early.
        Interlocked.Increment(ref _pending);
        if (!_queue.Writer.TryWrite(new Hit(_host, file, ip ?? "", userAgent ?? "")))
            Interlocked.Decrement(ref _pending);   // writer completed (disposed): not queued
    }

    /// <summary>Waits until everything reported so far is delivered (tests; or on shutdown).</summary>
    public async Task FlushAsync(TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(5));
        // Polls every 10 ms and simply returns at the deadline (5 s by default) even if hits are
        // still pending.
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(10);
    }

    private async Task PumpAsync()
    {
        try
        {
            await foreach (var hit in _queue.Reader.ReadAllAsync(_cts.Token))
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Post, Path)
                    { Content = JsonContent.Create(hit) };
                    req.Headers.Add("X-Host-Key", _key);
                    using var resp = await _http.SendAsync(req, _cts.Token);
                    if (!resp.IsSuccessStatusCode) Warn($"the API answered {(int)resp.StatusCode}");
                }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
                catch (Exception ex) { Warn(ex.Message); }   // lost downloads are an accepted price; warned, not fatal
                finally { Interlocked.Decrement(ref _pending); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Warn(string why)
    {
        var now = DateTime.UtcNow;
        // The timestamp starts at MinValue, so the first failure always logs. Only the pump calls
        // this, one hit at a time.
        if (now - _lastWarningUtc < TimeSpan.FromMinutes(1)) return;   // an outage mustn't spam the log
        _lastWarningUtc = now;
        _log?.LogWarning("Download hit not reported to the API ({Why}); further failures are muted for a minute", why);
    }

    public void Dispose()
    {
        // Cancelling first aborts an in-flight POST and the read loop; completing the writer makes
        // later Report calls fail TryWrite and undo their count.
        _cts.Cancel();
        _queue.Writer.TryComplete();
        _cts.Dispose();
        // The pump is left to drain/die on its own: awaiting it here could hang the host's shutdown on a
        // hung POST, and reporting is fire-and-forget either way.
    }
}
