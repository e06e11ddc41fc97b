// Stands in for the MAUI web view's service registration (AddMauiBlazorWebView).
namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>The services every web view page scope needs (JS runtime, navigation, …).</summary>
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        => services.AddBlazorWebView();
}
