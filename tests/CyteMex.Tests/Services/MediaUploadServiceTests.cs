/*
 * Drives MediaUploadService by hand through RunAsync. Its media API fails the first call with 503,
 * and its clock moves only when the test sets it. One photo is written to file and saved in the
 * store. The first run fails and records a Server failure. A second run at the same clock makes no
 * call, and a run 31 seconds later uploads. RunAsync is expected to return 0, 0, then 1.
 */
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;
using Soltelix.Core.Media;

namespace CyteMex.Tests.Services;

public class MediaUploadServiceTests
{
    /// <summary>Fails the first upload with a server error, then keeps what it receives.</summary>
    private sealed class FlakyMediaApi : IMediaApi
    {
        public int Calls;
        public readonly Dictionary<Guid, byte[]> Received = [];

        public async Task UploadAsync(Guid id, string contentType, Stream content, CancellationToken ct = default)
        {
            // Post-increment means only the very first call sees 0 and throws. Calls counts every
            // attempt, the failed one included.
            if (Calls++ == 0) throw new HttpRequestException("busy", null, System.Net.HttpStatusCode.ServiceUnavailable);
            var ms = new MemoryStream();
            await content.CopyToAsync(ms, ct);
            Received[id] = ms.ToArray();
        }

        public Task<Stream?> DownloadAsync(Guid id, CancellationToken ct = default) => Task.FromResult<Stream?>(null);
    }

    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now = new(2025, 3, 1, 8, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    [Fact]
    public async Task UploadsPendingItem_AndBacksOffAfterAFailure()
    {
        using var host = new ServiceHost();
        var store = host.Get<IMediaStore>();
        var files = new FileMediaStore(() => Path.Combine(host.Dir, "media"));
        var api = new FlakyMediaApi();
        var clock = new ManualClock();
        var uploads = new MediaUploadService(store, files, api, new AlwaysOnConnectivity(),
            host.Get<IDeviceInfo>(), new DemoLimits(new DemoOptions()), clock);

        var item = new MediaItem
        {
            Id = Guid.NewGuid(), Method = MediaMethod.Z2, AnalysisId = Guid.NewGuid(), Kind = MediaKind.Photo,
            ContentType = "image/jpeg", FileExtension = "jpg", DeviceId = "test-device", CapturedUtc = DateTime.UtcNow,
        };
        // SizeBytes is what SaveAsync reports for the three bytes written.
        item.SizeBytes = await files.SaveAsync(item.AnalysisId, item.Id, item.FileExtension, new MemoryStream([1, 2, 3]));
        store.Save(item);

        Assert.Equal(0, await uploads.RunAsync());
        Assert.Equal(TransferFailureKind.Server, uploads.GetLastFailure(item.Id)!.Kind);
        // Backoff: with the clock unchanged no new attempt is made, so Calls stays at 1.
        Assert.Equal(0, await uploads.RunAsync());
        Assert.Equal(1, api.Calls);

        // 31 seconds is expected to be past the backoff after one failure.
        clock.Now += TimeSpan.FromSeconds(31);
        Assert.Equal(1, await uploads.RunAsync());
        Assert.Equal([1, 2, 3], api.Received[item.Id]);
        var stored = store.Get(item.Id)!;
        Assert.True(stored.Uploaded);
        // UploadedUtc comes from the injected clock, not the system clock.
        Assert.Equal(clock.Now.UtcDateTime, stored.UploadedUtc);
        Assert.Null(uploads.GetLastFailure(item.Id));
        // Once uploaded, the item is no longer a candidate for this device.
        Assert.Empty(store.GetUploadCandidates("test-device"));
    }
}
