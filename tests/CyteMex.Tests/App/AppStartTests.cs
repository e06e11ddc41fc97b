/*
 * Starts the app once per test class through AppFixture: a temporary data folder, the host's
 * Essentials, a UI loop running on a background thread, and MauiProgram's app and first window,
 * both built on that loop. The tests then use the fixture's services, window and loop. They
 * resolve every registered service, render the web view's root component with bUnit, drive the
 * camera page's buttons by posting clicks to the loop and polling it with Until, and export a
 * workbook to the share folder. One test instead launches the MauiHost program as a separate
 * dotnet process on a free pair of ports and fetches its page and script over HTTP.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Bunit;
using CyteMex.App;
using CyteMex.App.Services;
using CyteMex.UI.Services;
using MauiHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Soltelix.Core.Media;

namespace CyteMex.Tests.App;

/// <summary>The app as the platform stand-in starts it: Essentials, the UI loop, MauiProgram, the window.</summary>
public sealed class AppFixture : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    public AppFixture()
    {
        DataDir = Directory.CreateTempSubdirectory("cytemex-app-").FullName;
        // Essentials is installed before the UI loop and MauiProgram, with the data folder and the
        // app's assembly; the tests later look in this folder for the database under appdata and
        // for shared files under shared.
        HostEssentials.Install(DataDir, typeof(MauiProgram).Assembly);
        Loop = new MainLoop();
        // Install comes before Run starts on a background thread, so the loop's thread does not
        // keep the test process alive; _stop ends Run on Dispose.
        Loop.Install();
        new Thread(() => Loop.Run(_stop.Token)) { IsBackground = true }.Start();
        // The app and window are built on the loop's thread, and the constructor blocks until that
        // is done, so App and Window are set before any test reads them.
        Loop.InvokeAsync(() =>
        {
            App = MauiProgram.CreateMauiApp();
            // CreateWindow gets an activation state over a MauiContext on the app's services; the
            // camera test reads this window's modal stack.
            Window = (Window)App.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(App.Services)));
        }).GetAwaiter().GetResult();
    }

    public string DataDir { get; }
    public MainLoop Loop { get; }
    public MauiApp App { get; private set; } = null!;
    public Window Window { get; private set; } = null!;

    /// <summary>
    /// Cancelling _stop ends the loop's Run on its background thread.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}

/// <summary>
/// IClassFixture gives every test of this class the same AppFixture, so the app starts once and its
/// database, loop and window are shared by all of them.
/// </summary>
public class AppStartTests(AppFixture fixture) : IClassFixture<AppFixture>
{
    [Fact]
    public void CreateMauiApp_resolves_every_registered_service()
    {
        // The provider's registrations are not public, so they are read by reflection through
        // ServiceDescriptors.
        var descriptors = (IEnumerable<ServiceDescriptor>)ServiceDescriptors(fixture.App.Services);
        using var scope = fixture.App.Services.CreateScope();
        // Open generic definitions are skipped because they cannot be resolved without type
        // arguments; each remaining type is resolved once, all its registrations through
        // GetServices, inside a scope so scoped services can be built, and each failure is
        // collected as "type: message" so one assertion lists them all.
        var failures = descriptors
            .Where(d => !d.ServiceType.IsGenericTypeDefinition)
            .Select(d => d.ServiceType).Distinct()
            .Select(t => { try { scope.ServiceProvider.GetServices(t).ToList(); return null; } catch (Exception e) { return $"{t}: {e.Message}"; } })
            .OfType<string>().ToList();
        Assert.Empty(failures);
        Assert.True(File.Exists(Path.Combine(fixture.DataDir, "appdata", "cytemex.db")));
    }

    [Fact]
    public async Task The_start_command_serves_the_host_page_and_the_web_view_script()
    {
        // The program as it is started by hand, from its own build folder (its static web assets list is there).
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test's build folder to the folder holding CyteMex.sln; if none is
        // found, repo becomes null at the root and the loop throws NullReferenceException.
        var repo = bin;
        while (!File.Exists(Path.Combine(repo.FullName, "CyteMex.sln"))) repo = repo.Parent!;
        // The host's dll is taken from stubs/MauiHost/bin under the same last two folder names as
        // the test's own build folder.
        var host = Path.Combine(repo.FullName, "stubs", "MauiHost", "bin", bin.Parent!.Name, bin.Name, "MauiHost.dll");
        // The host listens on this port and, per FreePortPair, on port + 1 as well.
        var port = FreePortPair();

        using var process = Process.Start(new ProcessStartInfo("dotnet", [host, "--data", Path.Combine(fixture.DataDir, "host"), "--port", $"{port}"])
            { RedirectStandardOutput = true })!;
        try
        {
            // The first line the host writes must name its address; the 60 s limit keeps a host
            // that never starts from hanging the test.
            var started = await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Contains($"http://127.0.0.1:{port}/", started);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            var page = await http.GetStringAsync("/");
            Assert.Contains("<div id=\"app\">", page);
            Assert.Contains("window.external", page);
            var script = await http.GetAsync("_framework/blazor.webview.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
            Assert.Contains("receiveMessage", await script.Content.ReadAsStringAsync());
        }
        finally
        {
            // Killed in finally so the host process does not outlive a failed assertion.
            process.Kill();
        }
    }

    [Fact]
    public void The_web_views_root_component_shows_the_login_screen_on_the_apps_services()
    {
        using var ctx = new BunitContext();
        // Loose mode lets JavaScript calls with no planned answer return default values instead of
        // failing the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Services not registered in the bUnit context come from the running app's provider, so
        // the components get the app's real services.
        ctx.Services.AddFallbackServiceProvider(fixture.App.Services);
        var cut = ctx.Render<CyteMex.App.Components.Routes>();
        // The login screen may appear only after asynchronous work, so the assertion is retried
        // for up to 10 s.
        cut.WaitForAssertion(() => Assert.NotNull(cut.Find(".auth-screen .auth-card")), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task CameraPage_takes_a_photo_through_its_buttons()
    {
        // Not awaited here: the capture opens CameraPage on the window's modal stack and completes
        // only after the buttons below are pressed.
        var capture = new MauiMediaCaptureService(new MediaCaptureOptions { ThumbnailDimension = 64 }).CaptureAsync(MediaKind.Photo);
        var page = await Until(() => fixture.Window.Navigation.ModalStack.OfType<CameraPage>().SingleOrDefault());
        // Clicks are sent on the UI loop, the thread the page was made on.
        await fixture.Loop.InvokeAsync(() => Button(page, "PhotoBtn").SendClicked());
        // Until needs a non-null value, so the page is returned once ConfirmBtn shows.
        await Until(() => Button(page, "ConfirmBtn").IsVisible ? page : null);
        await fixture.Loop.InvokeAsync(() => Button(page, "ConfirmBtn").SendClicked());

        var result = await capture.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(MediaKind.Photo, result.Kind);
        Assert.Equal("image/jpeg", result.ContentType);
        Assert.True(File.Exists(result.TempFilePath));
        Assert.True(result.Width > 0 && result.Height > 0);
        // A JPEG starts with the bytes FF D8.
        Assert.Equal([0xFF, 0xD8], result.ThumbnailJpeg.Take(2));
        // Confirming must also close the modal page; the stack is returned only once its Count is
        // 0.
        Assert.Empty(await Until(() => fixture.Window.Navigation.ModalStack.Count == 0 ? fixture.Window.Navigation.ModalStack : null));
    }

    [Fact]
    public async Task Z2_export_hands_a_workbook_to_the_share_sheet()
    {
        var analysis = fixture.App.Services.GetRequiredService<IZ2Store>().CreateAnalysis("Linija 1");
        // Export gets only the analysis id and looks the analysis up itself.
        await fixture.App.Services.GetRequiredService<IZ2ExcelExporter>().Export(analysis.Id);

        // The shared file is read from the data folder's shared subfolder, named after the
        // analysis plus .xlsx.
        var shared = File.ReadAllBytes(Path.Combine(fixture.DataDir, "shared", "Linija 1.xlsx"));
        // An xlsx workbook is a zip archive, and zip files start with "PK".
        Assert.Equal("PK"u8.ToArray(), shared.Take(2));
    }

    /// <summary>
    /// The cast throws if the named element is missing or is not a Button.
    /// </summary>
    private static Button Button(Page page, string name) => (Button)page.FindByName(name);

    /// <summary>Polls on the UI loop until <paramref name="probe"/> gives a value.</summary>
    private async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        // Up to 100 tries 50 ms apart, about 5 s in all; the probe runs on the UI loop so it can
        // read page state there.
        for (var i = 0; i < 100; i++)
        {
            T? value = null;
            await fixture.Loop.InvokeAsync(() => value = probe());
            if (value is not null) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    /// <summary>A free port whose next port is free too: the program takes both.</summary>
    private static int FreePortPair()
    {
        // Port 0 lets the system pick a free port; if port + 1 cannot be bound the SocketException
        // is caught and a new pair is tried. Both listeners are stopped before the port is
        // returned so the host can take them.
        while (true)
        {
            var first = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            first.Start();
            var port = ((IPEndPoint)first.LocalEndpoint).Port;
            var second = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port + 1);
            try { second.Start(); second.Stop(); return port; }
            catch (System.Net.Sockets.SocketException) { }
            finally { first.Stop(); }
        }
    }

    private static object ServiceDescriptors(IServiceProvider services)
    {
        // CallSiteFactory and _descriptors are non-public members of the default ServiceProvider;
        // the ! operators turn a missing member into a NullReferenceException.
        var factory = services.GetType().GetProperty("CallSiteFactory", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(services)!;
        return factory.GetType().GetField("_descriptors", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(factory)!;
    }
}
