using Soltelix.Core.Auth;

namespace CyteMex.UI.Services;

/// <summary>
/// The UI's session state: who is logged in, the in-memory access token, and —
/// crucially after the offline login — an honest "logged in but no server
/// token" state showing the cached identity.
/// </summary>
public sealed class AuthState
{
    public AuthUserInfo? CurrentUser { get; private set; }

    /// <summary>Access token for <c>/api/v1</c>; null after an offline login and
    /// before the first refresh (offline logins skip the network and carry no
    /// access token).</summary>
    public string? AccessToken { get; private set; }

    /// <summary>
    /// This is default(DateTime) whenever no token is held, which the handler treats as already
    /// expired.
    /// </summary>
    public DateTime AccessTokenExpiresUtc { get; private set; }

    /// <summary>Set when the stored refresh token was rejected on refresh: the
    /// bundle is gone and the user must log in online again.</summary>
    public bool ReauthRequired { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Starting a session always clears ReauthRequired.
    /// </summary>
    public void SetSession(AuthUserInfo user, string? accessToken, DateTime accessTokenExpiresUtc)
    {
        CurrentUser = user;
        AccessToken = accessToken;
        AccessTokenExpiresUtc = accessTokenExpiresUtc;
        ReauthRequired = false;
        Changed?.Invoke();
    }

    public void ClearSession()
    {
        CurrentUser = null;
        AccessToken = null;
        AccessTokenExpiresUtc = default;
        ReauthRequired = false;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike ClearSession, the expiry is left untouched. ReauthRequired stays true until the next
    /// SetSession or ClearSession.
    /// </summary>
    public void RequireReauth()
    {
        CurrentUser = null;
        AccessToken = null;
        ReauthRequired = true;
        Changed?.Invoke();
    }
}
