// Stands in for the DevExpress Blazor components that this program uses: their service registration.

namespace Microsoft.Extensions.DependencyInjection;

public static class DxServiceCollectionExtensions
{
    /// <summary>The components here need no services of their own.</summary>
    public static IServiceCollection AddDevExpressBlazor(this IServiceCollection services) => services;
}
