using Bunit;
using CyteMex.Data;
using CyteMex.Sync;
using CyteMex.UI.Components;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Soltelix.Core.Media;

namespace CyteMex.Tests.Z2;

/// <summary>
/// The Z2 screen (<c>/z2/{id}</c>) in bunit, on the app's own services wired as
/// 001_CyteMexApp/src/MauiProgram.cs wires them, on a temporary database. The clock is moved by hand.
/// </summary>
public abstract class Z2Screen : BunitContext
{
    protected sealed class HandClock : IMonotonicClock
    {
        public TimeSpan Now { get; set; }
    }

    private sealed class Offline : IConnectivityInfo
    {
        public bool IsOnline => false;
        public bool IsUnmetered => false;
        public event Action? Changed { add { } remove { } }
    }

    private sealed class NoUrls : IMediaUrlResolver
    {
        public string? UrlFor(MediaItem item) => null;
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("cytemex-z2-").FullName;
    protected readonly HandClock Clock = new();

    protected Z2Screen()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        var s = Services;
        s.AddDevExpressBlazor();
        var dbPath = Path.Combine(_dir, "cytemex.db");
        s.AddDbContextFactory<SyncDbContext>(o => o.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        s.AddSingleton<IOpLog, SqliteOpLog>();
        s.AddSingleton<IDocumentStore, SqliteDocumentStore>();
        s.AddSingleton<IDeviceInfo>(new DeviceInfo("test-device"));
        s.AddSingleton<ICategoryStore, SqliteCategoryStore>();
        s.AddSingleton<IZ2Store, SqliteZ2Store>();
        s.AddSingleton<IMonotonicClock>(Clock);
        s.AddSingleton<IZ2CheckpointStore, SqliteZ2CheckpointStore>();
        s.AddSingleton<Z2LiveRecordings>();
        s.AddSingleton<IGridLayoutStore, SqliteGridLayoutStore>();
        s.AddSingleton<LocService>();
        s.AddSingleton<ToastService>();
        s.AddSingleton<BusyService>();
        s.AddSingleton(new DemoOptions());
        s.AddSingleton<DemoLimits>();
        s.AddSingleton<IDemoActivityLogger, NullDemoActivityLogger>();
        s.AddSingleton<DemoTourState>();
        s.AddSingleton<AuthState>();
        s.AddSingleton<StoreEvents>();
        s.AddSingleton<IMediaStore, SqliteMediaStore>();
        s.AddSingleton<IMediaFileStore>(new FileMediaStore(() => _dir));
        s.AddSingleton(new MediaCaptureOptions());
        s.AddSingleton<IConnectivityInfo, Offline>();
        s.AddSingleton<IMediaApi>(new HttpMediaApiClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));
        s.AddSingleton<MediaUploadService>(sp => new MediaUploadService(
            sp.GetRequiredService<IMediaStore>(), sp.GetRequiredService<IMediaFileStore>(), sp.GetRequiredService<IMediaApi>(),
            sp.GetRequiredService<IConnectivityInfo>(), sp.GetRequiredService<IDeviceInfo>(), sp.GetRequiredService<DemoLimits>(),
            TimeProvider.System));
        s.AddSingleton<MediaService>();
        s.AddSingleton<IMediaUrlResolver, NoUrls>();

        var factory = Services.GetRequiredService<IDbContextFactory<SyncDbContext>>();
        using var db = factory.CreateDbContext();
        db.Database.EnsureCreated();
        SchemaUpgrader.EnsureAuxiliaryTables(factory);
    }

    protected IZ2Store Store => Services.GetRequiredService<IZ2Store>();

    protected IRenderedComponent<Z2AnalysisPage> Open(Guid id) => Render<Z2AnalysisPage>(p => p.Add(x => x.Id, id));

    /// <summary>A tap on the section's row in the recording tab at the given clock time.</summary>
    protected void Tap(IRenderedComponent<Z2AnalysisPage> cut, string section, double atSeconds)
    {
        Clock.Now = TimeSpan.FromSeconds(atSeconds);
        cut.FindAll("tbody.z2-seg").First(b => b.QuerySelector(".z2-fz-name")!.TextContent.Contains(section))
            .QuerySelector("tr")!.Click(new Microsoft.AspNetCore.Components.Web.MouseEventArgs { Detail = 1 });
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }
}
