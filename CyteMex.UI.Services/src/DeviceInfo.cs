using Soltelix.Core.Auth;

namespace CyteMex.UI.Services;

/// <summary><see cref="IDeviceInfo"/> carrying the device id handed in by the
/// host.</summary>
public sealed class DeviceInfo(string deviceId) : IDeviceInfo
{
    /// <summary>
    /// Set once at construction and never changes afterwards.
    /// </summary>
    public string DeviceId { get; } = deviceId;
}
