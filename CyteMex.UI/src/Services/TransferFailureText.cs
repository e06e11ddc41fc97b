namespace CyteMex.UI.Services;

/// <summary>
/// The operator's words for a transfer failure, read from one shared table keyed by the kind of
/// failure, including the status code where the server gave one.
/// </summary>
public static class TransferFailureText
{
    /// <summary>
    /// <paramref name="area"/> is the feature's own key prefix ("sync" or "media"), so an existing
    /// translation is reused rather than duplicated.
    /// </summary>
    public static string For(LocService loc, string area, TransferFailure f) => f.Kind switch
    {
        TransferFailureKind.Network => loc[area + ".fail.network"],
        TransferFailureKind.Server => f.StatusCode is { } c
            ? loc.F(area + ".fail.server", c) : loc[area + ".fail.serverNoCode"],
        TransferFailureKind.Auth => loc[area == "sync" ? "sync.needLogin" : "media.fail.auth"],
        TransferFailureKind.LocalStorage => loc[area + ".fail.local"],
        _ => loc[area + ".fail.unknown"],
    };
}
