/*
 * Builds the MAUI app's dependency container and prepares local storage before returning the app.
 * Most stores and services are singletons that share one SQLite file in app data through a
 * singleton DbContext factory; SyncService is scoped. Every HTTP API client targets the same sync
 * base URL, and all except the auth API send requests through AuthMessageHandler. After Build, the
 * schema is created and upgraded, the legacy outbox migration runs, and the media upload engine is
 * started and tied to connectivity changes.
 */
using CommunityToolkit.Maui;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using CyteMex.Data;
using CyteMex.Sync;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;
using DeviceInfo = CyteMex.UI.Services.DeviceInfo;
using IDeviceInfo = CyteMex.UI.Services.IDeviceInfo;

namespace CyteMex.App;

public static class MauiProgram
{
    /// <summary>
    /// When set, CYTEMEX_SYNC_URL overrides the default host. The value is read once when the class
    /// is first used, so later changes to the variable are ignored.
    /// </summary>
    private static readonly string SyncBaseUrl = Environment.GetEnvironmentVariable("CYTEMEX_SYNC_URL") ?? "https://api.capture-sync.example";

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkitCamera();

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddDevExpressBlazor();

        var dbPath = Path.Combine(FileSystem.AppDataDirectory, "cytemex.db");
        // The factory is a singleton so that singleton stores can depend on it, and every context
        // it creates opens the same cytemex.db file.
        builder.Services.AddDbContextFactory<SyncDbContext>(o => o.UseSqlite($"Data Source={dbPath}"), ServiceLifetime.Singleton);
        builder.Services.AddSingleton<IOpLog, SqliteOpLog>();
        builder.Services.AddSingleton<IDocumentStore, SqliteDocumentStore>();
        // The device id is read or created once, before Build, and this one instance is handed to
        // every consumer.
        builder.Services.AddSingleton<IDeviceInfo>(new DeviceInfo(GetOrCreateDeviceId()));
        builder.Services.AddSingleton<IMmaStore, SqliteMmaStore>();
        builder.Services.AddSingleton<ICategoryStore, SqliteCategoryStore>();
        builder.Services.AddSingleton<IMasterDataStore, SqliteMasterDataStore>();
        builder.Services.AddSingleton<IHierarchyReader, SqliteHierarchyReader>();
        builder.Services.AddSingleton<ISddStore, SqliteSddStore>();
        builder.Services.AddSingleton<IZ2Store, SqliteZ2Store>();
        builder.Services.AddSingleton<IMonotonicClock, StopwatchMonotonicClock>();
        builder.Services.AddSingleton<IZ2CheckpointStore, SqliteZ2CheckpointStore>();
        builder.Services.AddSingleton<Z2LiveRecordings>();
        builder.Services.AddSingleton<IKimStore, SqliteKimStore>();
        builder.Services.AddSingleton<IPlanTimeStore, SqlitePlanTimeStore>();
        builder.Services.AddSingleton<IZ2StudySource, Z2StoreStudySource>();
        builder.Services.AddSingleton<IGridLayoutStore, SqliteGridLayoutStore>();
        builder.Services.AddSingleton<LocService>();
        builder.Services.AddSingleton<DisplayScaleService>();
        builder.Services.AddSingleton<SavedSignatures>();
        builder.Services.AddSingleton<ToastService>();
        builder.Services.AddSingleton<BusyService>();
        builder.Services.AddSingleton(new DemoOptions());
        builder.Services.AddSingleton<DemoLimits>();
        builder.Services.AddSingleton<IDemoActivityLogger, NullDemoActivityLogger>();
        builder.Services.AddSingleton<DemoTourState>();
        builder.Services.AddSingleton<IZ2ExcelExporter, CyteMex.App.Services.MauiZ2ExcelExporter>();
        builder.Services.AddSingleton<AuthState>();

        // Persist the offline bundle in the app's auth dir.
        builder.Services.AddSingleton<IOfflineBundleStore>(_ => new FileOfflineBundleStore(
            Path.Combine(FileSystem.AppDataDirectory, "auth")));
        builder.Services.AddHttpClient<Soltelix.Core.Auth.IAuthApi, CyteMex.Sync.HttpAuthApi>(c => c.BaseAddress = new Uri(SyncBaseUrl));
        // A factory is used so the service can take the device id string and a client label. For
        // example, platform Android, version 1.2 and build 12 give "android/1.2 (12)".
        builder.Services.AddSingleton(sp => new AuthService(
            sp.GetRequiredService<Soltelix.Core.Auth.IAuthApi>(),
            sp.GetRequiredService<IOfflineBundleStore>(),
            sp.GetRequiredService<AuthState>(),
            sp.GetRequiredService<IDeviceInfo>().DeviceId,
            client: $"{Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString().ToLowerInvariant()}/{AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})"));

        // Registered as transient because the HTTP client factory requires delegating handlers
        // that it adds to client pipelines to be transient.
        builder.Services.AddTransient<AuthMessageHandler>();

        builder.Services.AddSingleton<ILocalStore, SqliteLocalStore>();
        builder.Services.AddHttpClient<ISyncApiClient, HttpSyncApiClient>(c => c.BaseAddress = new Uri(SyncBaseUrl))
            .AddHttpMessageHandler<AuthMessageHandler>();
        builder.Services.AddSingleton<StoreEvents>();
        builder.Services.AddSingleton<SyncStatus>();
        builder.Services.AddSingleton<MergeInteractionBridge>();
        // ISyncInteraction resolves to the same MergeInteractionBridge singleton, so code holding
        // either type reaches one instance.
        builder.Services.AddSingleton<ISyncInteraction>(sp => sp.GetRequiredService<MergeInteractionBridge>());
        // Scoped, unlike its singleton dependencies, so each scope gets its own SyncService
        // sharing the same stores, op log and device id.
        builder.Services.AddScoped(sp => new SyncService(
            sp.GetRequiredService<ILocalStore>(),
            sp.GetRequiredService<ISyncApiClient>(),
            sp.GetRequiredService<IDeviceInfo>().DeviceId,
            sp.GetRequiredService<IOpLog>(),
            sp.GetRequiredService<ISyncInteraction>()));
        builder.Services.AddSingleton<IMediaStore, SqliteMediaStore>();
        // The media root is passed as a delegate, so MediaBlazorWebView.MediaRoot is read each
        // time the store calls it, not at registration.
        builder.Services.AddSingleton<IMediaFileStore>(new FileMediaStore(() => Services.MediaBlazorWebView.MediaRoot));
        builder.Services.AddSingleton(new MediaCaptureOptions());
        builder.Services.AddSingleton<IConnectivityInfo, Services.MauiConnectivityInfo>();

        builder.Services.AddHttpClient<Soltelix.Core.Media.IMediaApi, HttpMediaApiClient>(c => c.BaseAddress = new Uri(SyncBaseUrl))
            .AddHttpMessageHandler<AuthMessageHandler>();
        builder.Services.AddHttpClient<Soltelix.Core.Auth.IMfaApi, HttpMfaApi>(c => c.BaseAddress = new Uri(SyncBaseUrl))
            .AddHttpMessageHandler<AuthMessageHandler>();

        // AI SDD suggest.
        builder.Services.AddHttpClient<Soltelix.Core.Ai.IAiSuggestApi, HttpAiSuggestApi>(c =>
            c.BaseAddress = new Uri(SyncBaseUrl)).AddHttpMessageHandler<AuthMessageHandler>();
        builder.Services.AddSingleton<IDevicePrefs, Services.MauiDevicePrefs>();
        builder.Services.AddSingleton<SddAiSuggestSettings>();
        builder.Services.AddSingleton<CyteMex.UI.Services.Ai.SddAiSuggestService>();

        // A factory is used here so TimeProvider.System can be passed along with the resolved
        // services.
        builder.Services.AddSingleton<MediaUploadService>(sp => new MediaUploadService(
            sp.GetRequiredService<IMediaStore>(),
            sp.GetRequiredService<IMediaFileStore>(),
            sp.GetRequiredService<Soltelix.Core.Media.IMediaApi>(),
            sp.GetRequiredService<IConnectivityInfo>(),
            sp.GetRequiredService<IDeviceInfo>(),
            sp.GetRequiredService<DemoLimits>(),
            TimeProvider.System));

        // module features
        builder.Services.AddSingleton<MediaService>();
        builder.Services.AddSingleton<IMediaCaptureService>(sp => new Services.MauiMediaCaptureService(sp.GetRequiredService<MediaCaptureOptions>()));
        builder.Services.AddSingleton<IMediaUrlResolver, Services.MauiMediaUrlResolver>();

        var app = builder.Build();

        var dbFactory = app.Services.GetRequiredService<IDbContextFactory<SyncDbContext>>();
        // The context exists only for this startup block and is disposed at its end; the steps
        // inside run in a fixed order.
        using (var db = dbFactory.CreateDbContext())
        {
            // EnsureCreated builds the full model only when the database does not exist yet, and
            // leaves an existing file as it is.
            db.Database.EnsureCreated();
            SchemaUpgrader.EnsureAuxiliaryTables(dbFactory); // tables added after EnsureCreated ran
            // Placed after both schema steps so the tables it touches already exist.
            LegacyOutboxMigration.Run(dbFactory, app.Services.GetRequiredService<IOpLog>());

            // Re-kick the upload engine whenever connectivity changes.
            var uploads = app.Services.GetRequiredService<MediaUploadService>();
            // Each Changed event starts a new RunAsync call, and the returned task is not awaited.
            app.Services.GetRequiredService<IConnectivityInfo>().Changed += () => uploads.RunAsync();
            uploads.RunAsync(); // also drain anything left in flight from a previous session
        }

        return app;
    }

    /// <summary>
    /// Returns the persisted device id. On first run, or when the stored value is empty, it creates
    /// a new id and stores it.
    /// </summary>
    private static string GetOrCreateDeviceId()
    {
        var id = Preferences.Default.Get<string>("SoltelixDeviceId", string.Empty);
        if (string.IsNullOrEmpty(id))
        {
            // Format N gives 32 hex digits with no hyphens.
            id = Guid.NewGuid().ToString("N");
            Preferences.Default.Set("SoltelixDeviceId", id);
        }
        return id;
    }
}
