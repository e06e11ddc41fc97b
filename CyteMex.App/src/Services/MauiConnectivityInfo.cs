using CyteMex.UI.Services;

namespace CyteMex.App.Services;

/// <summary>The device's network state, from the platform's connectivity service.</summary>
public sealed class MauiConnectivityInfo : IConnectivityInfo
{
    public MauiConnectivityInfo()
    {
        Connectivity.Current.ConnectivityChanged += (_, _) => Changed?.Invoke();
    }

    public bool IsOnline => Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

    /// <summary>Wi-Fi and wired links count as unmetered; cellular does not.</summary>
    public bool IsUnmetered => Connectivity.Current.ConnectionProfiles.Any(p => p is ConnectionProfile.WiFi or ConnectionProfile.Ethernet);

    public event Action? Changed;
}
