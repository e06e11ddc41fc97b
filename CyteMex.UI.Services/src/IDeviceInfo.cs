namespace CyteMex.UI.Services;

/// Per-device identity used to namespace categories and IDs.
///
/// Must stay stable across restarts within the same install.
public interface IDeviceInfo
{
    /// <summary>
    /// SandboxManager passes the same instance to every store that seeds the template.
    /// </summary>
    string DeviceId { get; }
}
