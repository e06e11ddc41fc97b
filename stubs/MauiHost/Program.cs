// Stands in for the MAUI platform's start of the app: Essentials, the UI thread, the window and its web view.
using CyteMex.App;
using Microsoft.AspNetCore.Components.WebView.Maui;
using System.Runtime.InteropServices;
using MauiHost;

string Setting(string arg, string env, string fallback)
{
    var at = Array.IndexOf(args, arg);
    return at >= 0 && at + 1 < args.Length ? args[at + 1] : Environment.GetEnvironmentVariable(env) ?? fallback;
}

var dataDir = Path.GetFullPath(Setting("--data", "CYTEMEX_DATA",
    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyteMex")));
var port = int.Parse(Setting("--port", "CYTEMEX_PORT", "5090"));

HostEssentials.Install(dataDir, typeof(MauiProgram).Assembly);
var loop = new MainLoop();
loop.Install();

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

loop.Post(async _ =>
{
    try
    {
        var app = MauiProgram.CreateMauiApp();
        var application = app.Services.GetRequiredService<IApplication>();
        var window = (Window)application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
        // The platform can show any page. This host needs the window's page to be a ContentPage
        // holding a BlazorWebView, or the cast throws and the host stops.
        var webView = (BlazorWebView)((ContentPage)window.Page!).Content;
        var address = await webView.StartAsync(app.Services, port);
        var native = await new NativeScreen(window, loop).StartAsync(port + 1);
        Console.WriteLine($"CyteMex is running: open {address} (data folder {dataDir}). Ctrl+C stops it.");
        Console.WriteLine($"Pages the app shows over the web view (the camera) are drawn at {native}");
    }
    catch (Exception e)
    {
        Console.Error.WriteLine(e);
        stop.Cancel();
    }
}, null);

loop.Run(stop.Token);
