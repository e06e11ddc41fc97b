namespace CyteMex.UI.Services;

/// Whether the device looks able to reach the network right now — not a
/// guarantee the server is reachable or returns anything (IAiSuggestApi's own
/// reachability check and timeout still apply on top).
public interface IConnectivityInfo
{
    /// <summary>
    /// When false, SddAiSuggestService makes no network call and fails the pass as "offline".
    /// </summary>
    bool IsOnline { get; }
    /// Ej mätad anslutning.
    bool IsUnmetered { get; }
    /// Fires when the connectivity state changes.
    event Action? Changed;
}
