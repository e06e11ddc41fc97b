// Stands in for CommunityToolkit.Maui's camera registration (UseMauiCommunityToolkitCamera).
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]

namespace CommunityToolkit.Maui;

public static class AppBuilderExtensions
{
    /// <summary>The camera here needs no platform services: the view carries its own device.</summary>
    public static MauiAppBuilder UseMauiCommunityToolkitCamera(this MauiAppBuilder builder) => builder;
}
