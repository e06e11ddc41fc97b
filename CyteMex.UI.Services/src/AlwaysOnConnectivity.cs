namespace CyteMex.UI.Services;

/// <summary>Always online / unmetered — for platforms without an OS network probe
/// yet, so connectivity-gated features stay open.</summary>
public sealed class AlwaysOnConnectivity : IConnectivityInfo
{
    public bool IsOnline => true;
    public bool IsUnmetered => true;
    /// <summary>
    /// The state never changes, so added handlers are dropped and never called.
    /// </summary>
    public event Action? Changed { add { } remove { } }
}
