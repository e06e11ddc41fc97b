/*
 * A base class that gives each UI test a bunit context with the app's services, all backed by
 * files in a new temporary directory. Stores, sync, media, auth and AI clients are registered, and
 * then the schema is created. Its helpers resolve services and sign a user in. Every HTTP client
 * targets port 9 on the loopback address, so no backend answers. On dispose, the SQLite pools are
 * cleared and the directory is deleted.
 */
using Bunit;
using CyteMex.Data;
using CyteMex.Sync;
using CyteMex.Tests.Services;
using CyteMex.UI.Services;
using CyteMex.UI.Services.Demo;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Soltelix.Core.Auth;

namespace CyteMex.Tests.UI;

/// <summary>
/// A bunit context with the services wired as CyteMex.App/src/MauiProgram.cs wires them, on a
/// temporary database file; the backend address points nowhere.
/// </summary>
public abstract class UiContext : BunitContext
{
    /// <summary>
    /// One directory per context instance; the stores, the offline auth bundle, media files and
    /// device prefs all live under it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cytemex-ui-").FullName;

    /// <summary>
    /// A derived class can pass its own clock; without one, a stopwatch clock is registered.
    /// </summary>
    protected UiContext(IMonotonicClock? clock = null)
    {
        // Loose mode makes JS interop calls from components return default results instead of
        // throwing for calls that were not set up.
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The longer timeout applies to WaitForAssertion and similar waits.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10); // a loaded CI machine renders slowly
        var s = Services;
        s.AddDevExpressBlazor();
        // Stores go on the temporary directory; CreateSchema at the end of the constructor builds
        // their tables once everything is registered.
        ServiceHost.AddStores(s, _dir);
        s.AddSingleton<IMasterDataStore, SqliteMasterDataStore>();
        s.AddSingleton<IHierarchyReader, SqliteHierarchyReader>();
        s.AddSingleton(clock ?? new StopwatchMonotonicClock());
        s.AddSingleton<Z2LiveRecordings>();
        s.AddSingleton<IZ2StudySource, Z2StoreStudySource>();
        s.AddSingleton<DisplayScaleService>();
        s.AddSingleton<SavedSignatures>();
        s.AddSingleton<ToastService>();
        s.AddSingleton<BusyService>();
        s.AddSingleton(new DemoOptions());
        s.AddSingleton<DemoLimits>();
        s.AddSingleton<IDemoActivityLogger, NullDemoActivityLogger>();
        s.AddSingleton<DemoTourState>();
        s.AddSingleton<IOfflineBundleStore>(new FileOfflineBundleStore(Path.Combine(_dir, "auth")));
        // Auth talks to an address where nothing listens, so tests sign in through SignIn, which
        // sets the session directly.
        s.AddSingleton(sp => new AuthService(new HttpAuthApi(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }),
            sp.GetRequiredService<IOfflineBundleStore>(), sp.GetRequiredService<AuthState>(), "test-device"));
        s.AddSingleton<StoreEvents>();
        s.AddSingleton<ILocalStore, SqliteLocalStore>();
        s.AddSingleton<ISyncApiClient>(new HttpSyncApiClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));
        s.AddSingleton<MergeInteractionBridge>();
        // Sync is registered scoped, unlike the singletons around it, and shares the fixed device
        // name with auth.
        s.AddScoped(sp => new SyncService(sp.GetRequiredService<ILocalStore>(), sp.GetRequiredService<ISyncApiClient>(),
            "test-device", sp.GetRequiredService<IOpLog>(), sp.GetRequiredService<MergeInteractionBridge>()));
        s.AddSingleton<SyncStatus>();
        s.AddSingleton<IMediaFileStore>(new FileMediaStore(() => Path.Combine(_dir, "media")));
        s.AddSingleton(new MediaCaptureOptions());
        s.AddSingleton<IConnectivityInfo, AlwaysOnConnectivity>();
        s.AddSingleton<Soltelix.Core.Media.IMediaApi>(new HttpMediaApiClient(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));
        s.AddSingleton(sp => new MediaUploadService(
            sp.GetRequiredService<IMediaStore>(),
            sp.GetRequiredService<IMediaFileStore>(),
            sp.GetRequiredService<Soltelix.Core.Media.IMediaApi>(),
            sp.GetRequiredService<IConnectivityInfo>(),
            sp.GetRequiredService<IDeviceInfo>(),
            sp.GetRequiredService<DemoLimits>(),
            TimeProvider.System));
        s.AddSingleton<MediaService>();
        s.AddSingleton<IMediaUrlResolver, NoMediaUrls>();
        s.AddSingleton<Soltelix.Core.Ai.IAiSuggestApi>(new HttpAiSuggestApi(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9/") }));
        s.AddSingleton<IDevicePrefs>(new FileDevicePrefs(Path.Combine(_dir, "prefs.json")));
        s.AddSingleton<SddAiSuggestSettings>();
        s.AddSingleton<CyteMex.UI.Services.Ai.SddAiSuggestService>();

        ServiceHost.CreateSchema(Services);
    }

    /// <summary>The app's resolver serves files from the web view's media root; here there is none.</summary>
    private sealed class NoMediaUrls : IMediaUrlResolver
    {
        /// <summary>
        /// Every media item resolves to no URL.
        /// </summary>
        public string? UrlFor(Soltelix.Core.Media.MediaItem item) => null;
    }

    /// <summary>
    /// Throws when the service is not registered, so a test fails at the lookup rather than later
    /// on a null.
    /// </summary>
    protected T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Signs a user in with the given modules, as a sign-in does.</summary>
    protected void SignIn(TenantModules modules) =>
        Get<AuthState>().SetSession(new AuthUserInfo { Id = Guid.NewGuid(), Username = "ana", DisplayName = "Ana", Modules = modules },
            "token", DateTime.UtcNow.AddHours(1));

    /// <summary>
    /// Pooled SQLite connections can hold the database file open, so the pools are cleared before
    /// the directory is deleted; on the finalizer path nothing is removed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
