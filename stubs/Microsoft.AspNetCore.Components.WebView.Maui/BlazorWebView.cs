// Stands in for the MAUI BlazorWebView and its platform handler: the page is served to a browser on 127.0.0.1.
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.FileProviders;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    /// <summary>Path of the host page, relative to the app's folder (e.g. "wwwroot/index.html").</summary>
    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = new();

    /// <summary>Files served to the page; the folder of the host page by default.</summary>
    public virtual IFileProvider CreateFileProvider(string contentRootDir)
        => new PhysicalFileProvider(contentRootDir);

    /// <summary>
    /// What the platform handler does once the view is on screen: renders the root components with
    /// the app's services and serves the page, here on http://127.0.0.1:{port}/. Returns the start address.
    /// </summary>
    public async Task<Uri> StartAsync(IServiceProvider services, int port)
    {
        var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage ?? throw new InvalidOperationException("HostPage is not set."));
        var contentRootDir = Path.GetDirectoryName(hostPage)!;
        var baseUri = new Uri($"http://127.0.0.1:{port}/");
        var manager = new BrowserWebViewManager(services, Components.Dispatcher.CreateDefault(), baseUri,
            CreateFileProvider(contentRootDir), new JSComponentConfigurationStore(), Path.GetFileName(hostPage));
        foreach (var root in RootComponents)
        {
            await manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(root.ComponentType!, root.Selector!, ParameterView.Empty));
        }
        await manager.StartServerAsync(port);
        manager.Navigate("/");
        return manager.CurrentUri!;
    }
}
