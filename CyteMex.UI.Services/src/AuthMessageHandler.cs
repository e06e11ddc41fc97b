using System.Net;
using System.Net.Http.Headers;
using Soltelix.Core.Auth;

namespace CyteMex.UI.Services;

/// <summary>
/// Outgoing HTTP middleware: attaches the current access token and, on a 401,
/// refreshes the access token through <see cref="AuthService"/> so the rotated
/// refresh token is written to the encrypted bundle. No refresh loop / re-login
/// while genuinely logged out: <see cref="AuthService.TryRefreshAsync"/> is a
/// no-op without a session.
/// </summary>
public sealed class AuthMessageHandler : DelegatingHandler
{
    private readonly AuthService _auth;
    private readonly AuthState _state;

    public AuthMessageHandler(AuthService auth, AuthState state)
    {
        _auth = auth;
        _state = state;
    }

    /// <summary>Treat the access token as stale a little before its real
    /// expiry so a request never leaves carrying a token that dies midway.</summary>
    private static readonly TimeSpan ExpirySlack = TimeSpan.FromSeconds(60);

    /// <summary>Lets only one refresh run at a time, so a rotating refresh token is used once.</summary>
    private static readonly SemaphoreSlim RefreshLock = new(1, 1);

    /// <summary>
    /// A request can trigger up to two refreshes: one before sending and one after a 401.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Proactive refresh: if logged in and the access token is missing/near
        // expiry, refresh BEFORE sending.
        if (_state.CurrentUser is not null)
        {
            // After an offline login the expiry is default(DateTime), so an offline session tries
            // a refresh on its first request.
            if (TokenStale)
            {
                // Another request may have refreshed while this one waited.
                await RefreshOnceAsync(() => TokenStale, cancellationToken);
            }
        }

        // With no session, or after a failed refresh, the request goes out without an
        // Authorization header.
        var sentToken = _state.AccessToken;
        if (sentToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sentToken);
        }

        var response = await base.SendAsync(request, cancellationToken);

        // The 401 response is still returned to the caller unchanged; only later requests carry
        // the rotated token.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Access token rejected but the session may still be alive: rotate
            // so the next request carries a fresh token.
            // Skipped if another request already rotated the token this one carried.
            await RefreshOnceAsync(() => _state.AccessToken == sentToken, CancellationToken.None);
        }

        return response;
    }

    private bool TokenStale => _state.AccessToken is null || _state.AccessTokenExpiresUtc <= DateTime.UtcNow + ExpirySlack;

    /// <summary>Refreshes under the lock, if <paramref name="stillNeeded"/> holds once the lock is taken.</summary>
    private async Task RefreshOnceAsync(Func<bool> stillNeeded, CancellationToken cancellationToken)
    {
        await RefreshLock.WaitAsync(cancellationToken);
        try
        {
            if (stillNeeded()) await _auth.TryRefreshAsync();
        }
        finally
        {
            RefreshLock.Release();
        }
    }
}
