using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Soltelix.Core.Auth;

namespace CyteMex.UI.Services;

public sealed partial class AuthService
{
    private readonly IAuthApi _api;
    private readonly IOfflineBundleStore _store;
    private readonly AuthState _state;

    public const int MaxPinFailures = 5;

    private OfflineBundle? _bundle;
    private byte[]? _key;
    private byte[]? _salt;
    private string? _pendingPin;

    /// <param name="client">Device family for session bookkeeping; null = derive
    /// server-side from User-Agent (web/desktop/mobile).</param>
    public AuthService(IAuthApi api, IOfflineBundleStore store, AuthState state, string deviceId, string? client = null)
    {
        _api = api;
        _store = store;
        _state = state;
        _deviceId = deviceId;
        _client = client;
    }

    private readonly string _deviceId;
    private readonly string? _client;

    /// <summary>4–6 digits.</summary>
    [GeneratedRegex(@"^\d{4,6}$")]
    private static partial Regex PinShape();

    public bool OfflineLoginAvailable => _store.SupportsOffline;

    /// <summary>Offline-capable accounts of this browser — lets a user who
    /// forgot their personal login name pick it here.</summary>
    public IReadOnlyList<StoredBundle> GetCachedUsers() => _store.List();

    public string? LastUsername => _store.GetLastUsername();

    /// <summary>Completes an online login and opens the session, caching an
    /// offline bundle first when the store supports it (the bundle needs the
    /// server's long-lived refresh token). Returns
    /// <see cref="OnlineLoginResult.ServerUnreachable"/> if the server is
    /// unreachable — the caller decides whether to offer offline login.</summary>
    public async Task<OnlineLoginResult> LoginOnlineAsync(string username, string password, string pin, string? language = null)
    {
        // Stale challenge from a previously abandoned split login — never let
        // an old code leak into this login's second factor.
        PendingMfa = null;
        _pendingPin = null;
        // The PIN only matters when the store can hold a bundle, so its shape is checked only
        // then. For example, "1234" passes but "12a4" or "1234567" does not.
        if (_store.SupportsOffline && !PinShape().IsMatch(pin))
        {
            return OnlineLoginResult.InvalidPin;
        }

        AuthResponse? resp;
        try
        {
            // Only HttpRequestException counts as unreachable. A null response means the server
            // refused the credentials.
            resp = await _api.LoginAsync(new LoginRequest { Username = username, Password = password, DeviceId = _deviceId, Language = language, Client = _client });
        }
        catch (HttpRequestException)
        {
            return OnlineLoginResult.ServerUnreachable;
        }

        if (resp is null)
        {
            return OnlineLoginResult.InvalidCredentials;
        }

        // MFA configured -> split login.
        if (resp.Mfa is not null)
        {
            PendingMfa = resp.Mfa;
            // The PIN stays in memory until the challenge completes or dies, because the bundle
            // key can only be derived once the session is opened.
            _pendingPin = pin;
            return OnlineLoginResult.MfaRequired;
        }

        OpenSession(resp, pin);
        return OnlineLoginResult.Success;
    }

    /// <summary>Split-login state while an MFA challenge is pending; the page
    /// reads <see cref="MfaChallengeInfo.EmailSent"/> to start its resend
    /// cooldown on prefilled challenges.</summary>
    public MfaChallengeInfo? PendingMfa { get; private set; }

    /// <summary>Attempts left after the last <see cref="MfaCompleteResult.WrongCode"/>.</summary>
    public int LastAttemptsLeft { get; private set; }

    public async Task<MfaEmailStatus> SendMfaEmailAsync()
    {
        if (PendingMfa is null)
        {
            return MfaEmailStatus.ChallengeDead;
        }

        var status = await _api.SendMfaEmailAsync(new MfaEmailRequest { ChallengeId = PendingMfa.ChallengeId });
        if (status == MfaEmailStatus.Sent)
        {
            // The flag is set on the shared challenge object so the page sees it without
            // reloading.
            PendingMfa.EmailSent = true;
        }
        else if (status == MfaEmailStatus.ChallengeDead)
        {
            // The server no longer knows this challenge, so the split login is abandoned along
            // with its PIN.
            PendingMfa = null;
            _pendingPin = null;
        }
        return status;
    }

    public async Task<MfaCompleteResult> CompleteMfaAsync(string method, string code)
    {
        if (PendingMfa is null)
        {
            return MfaCompleteResult.ChallengeDead;
        }

        MfaVerifyResult? result;
        try
        {
            result = await _api.VerifyMfaAsync(new MfaVerifyRequest { ChallengeId = PendingMfa.ChallengeId, Method = method, Code = code.Trim(), DeviceId = _deviceId, Client = _client });
        }
        catch (HttpRequestException)
        {
            return MfaCompleteResult.ServerUnreachable;
        }

        switch (result.Status)
        {
            case MfaVerifyStatus.WrongCode:
                LastAttemptsLeft = result.AttemptsLeft;
                return MfaCompleteResult.WrongCode;
            case MfaVerifyStatus.ChallengeDead:
                PendingMfa = null;
                _pendingPin = null;
                return MfaCompleteResult.ChallengeDead;
            default:
                if (result.Auth is null)
                {
                    PendingMfa = null;
                    _pendingPin = null;
                    return MfaCompleteResult.ChallengeDead;
                }
                // The PIN is copied before the fields are cleared because OpenSession still needs
                // it.
                var pin = _pendingPin ?? "";
                PendingMfa = null;
                _pendingPin = null;
                OpenSession(result.Auth, pin);
                return MfaCompleteResult.Success;
        }
    }

    /// <summary>Shared session setup for the password and MFA routines:
    /// cache the bundle (when supported) under the chosen PIN, then flip the
    /// AuthState.</summary>
    private void OpenSession(AuthResponse resp, string pin)
    {
        if (_store.SupportsOffline)
        {
            // Every online login gets a fresh salt, so the bundle is re-encrypted under a newly
            // derived key.
            _salt = PinCrypto.NewSalt();
            _key = PinCrypto.DeriveKey(pin, _salt);
        }
        else
        {
            _salt = null;
            _key = null;
        }
        // The bundle is kept in memory even without offline support, so TryRefreshAsync can still
        // rotate tokens.
        _bundle = BundleFrom(resp);
        SaveBundle();
        _store.SetLastUsername(resp.User.Username);
        _state.SetSession(resp.User, resp.AccessToken, resp.AccessTokenExpiresUtc);
    }

    public Task<OfflineLoginResult> LoginOfflineAsync(string username, string pin)
    {
        var stored = _store.Get(username);
        if (stored is null)
        {
            return Task.FromResult(OfflineLoginResult.NoBundle);
        }

        var salt = Convert.FromBase64String(stored.SaltB64);
        var key = PinCrypto.DeriveKey(pin, salt);
        byte[] plainBytes;
        try
        {
            plainBytes = PinCrypto.DecryptWithKey(Convert.FromBase64String(stored.NonceB64), Convert.FromBase64String(stored.CiphertextB64), key);
        }
        catch (CryptographicException)
        {
            // Per-bundle fail counter — a different account's bundle on this
            // browser is independent.
            stored.FailCount++;
            if (stored.FailCount >= MaxPinFailures)
            {
                _store.Delete(username);
                return Task.FromResult(OfflineLoginResult.BundleWiped);
            }
            _store.Save(stored);
            return Task.FromResult(OfflineLoginResult.WrongPin);
        }

        var json = Encoding.UTF8.GetString(plainBytes);
        var bundle = OfflineBundle.FromJson(json);
        if (bundle is null)
        {
            return Task.FromResult(OfflineLoginResult.NoBundle);
        }

        // The counter is reset only after a successful decrypt, and only written when it is
        // non-zero.
        if (stored.FailCount != 0)
        {
            stored.FailCount = 0;
            _store.Save(stored);
        }

        // The counter was already cleared, so a correct PIN on an expired bundle still resets
        // failures; the bundle itself is kept.
        if (bundle.RefreshExpiresUtc <= DateTime.UtcNow)
        {
            // The caller owns the policy for expired bundles; here it gets a
            // distinct state.
            return Task.FromResult(OfflineLoginResult.Expired);
        }

        _bundle = bundle;
        _key = key;
        _salt = salt;
        PendingMfa = null;
        _pendingPin = null;
        _store.SetLastUsername(username);
        // Offline login opens the session directly — no MFA and no access
        // token here.
        _state.SetSession(new AuthUserInfo { Id = bundle.UserId, Username = bundle.Username, DisplayName = bundle.DisplayName, Modules = bundle.Modules }, null, default);
        return Task.FromResult(OfflineLoginResult.Success);
    }

    /// <summary>Session recovery: if the access token is gone but the bundle's
    /// refresh token is still alive, rotate silently. Returns false (and logs
    /// out) once reauth is required.</summary>
    public async Task<bool> TryRefreshAsync()
    {
        // A missing bundle means no session (never opened, logged out or wiped), so there is
        // nothing to rotate.
        if (_bundle is null)
        {
            return false;
        }

        AuthResponse? resp;
        try
        {
            resp = await _api.RefreshAsync(new RefreshRequest { RefreshToken = _bundle.RefreshToken, DeviceId = _deviceId, Client = _client });
        }
        catch (HttpRequestException)
        {
            // Transient network error — keep both tokens, let the call fail.
            return false;
        }

        // A null response means the server refused the refresh token, not that the network failed.
        if (resp is null)
        {
            // Refresh rejected: wipe the bundle and require reauth.
            _store.Delete(_bundle.Username);
            _bundle = null;
            _key = null;
            _salt = null;
            _state.RequireReauth();
            return false;
        }

        // Rotation: the server invalidates the old refresh token, so the new
        // one must be persisted before anything else touches the bundle.
        _bundle = BundleFrom(resp);
        // This reuses the key and salt from login, so the rotated token stays under the same PIN
        // and the stored FailCount is reset to 0.
        SaveBundle();
        _state.SetSession(resp.User, resp.AccessToken, resp.AccessTokenExpiresUtc);
        return true;
    }

    public void Logout()
    {
        // Only in-memory state is cleared; the stored bundle stays so offline login remains
        // possible.
        _bundle = null;
        _key = null;
        _salt = null;
        PendingMfa = null;
        _pendingPin = null;
        _state.ClearSession();
    }

    private static OfflineBundle BundleFrom(AuthResponse resp) => new()
    {
        UserId = resp.User.Id,
        Username = resp.User.Username,
        DisplayName = resp.User.DisplayName,
        RefreshToken = resp.RefreshToken,
        RefreshExpiresUtc = resp.RefreshTokenExpiresUtc,
        Modules = resp.User.Modules,
    };

    private void SaveBundle()
    {
        // There is no key when the store lacks offline support; the bundle then lives only in
        // memory.
        if (_key is null || _salt is null)
        {
            return;
        }
        var plainJson = _bundle!.ToJson();
        // Each encryption yields its own nonce, which is stored next to the ciphertext.
        var (nonce, cipher) = PinCrypto.EncryptWithKey(Encoding.UTF8.GetBytes(plainJson), _key);
        _store.Save(new StoredBundle
        {
            Username = _bundle!.Username,
            DisplayName = _bundle.DisplayName,
            SaltB64 = Convert.ToBase64String(_salt),
            NonceB64 = Convert.ToBase64String(nonce),
            CiphertextB64 = Convert.ToBase64String(cipher),
            FailCount = 0,
        });
    }
}
