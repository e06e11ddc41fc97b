/*
 * Code-behind for a login screen that moves between four modes: tiles of users cached on the
 * device, a PIN pad for offline login, a full online login form, and a second-factor code step.
 * OnInitialized picks the starting mode, and SelectUser, StartFullLogin, BackToTiles and CancelMfa
 * switch between modes while resetting the fields that mode uses. Each submit method sets _busy,
 * awaits AuthService and turns the result into a localisation key in _error, sometimes with
 * _errorArg or _info. Choosing a user only raises a flag, which OnAfterRenderAsync then uses to
 * focus the card element. The handler added to Loc.Changed in OnInitialized is removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Auth;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public partial class LoginScreen : ComponentBase, IDisposable
{
    [Inject] private LocService Loc { get; set; } = null!;
    [Inject] private AuthState State { get; set; } = null!;
    [Inject] private AuthService Auth { get; set; } = null!;

    /// <summary>
    /// Starting mode; OnInitialized may replace it with Full, or with Pin through SelectUser.
    /// </summary>
    private Mode _mode = Mode.Tiles;
    private IReadOnlyList<StoredBundle> _cachedUsers = Array.Empty<StoredBundle>();
    private StoredBundle? _selectedUser;
    private string _pin = "";
    private string? _error;
    private string? _errorArg;
    private string? _info;
    private string _username = "";
    private string _password = "";
    private string _newPin = "";
    private string _code = "";
    /// <summary>
    /// Only "totp" and "email" are ever assigned, and the value is passed unchanged to
    /// CompleteMfaAsync.
    /// </summary>
    private string _mfaMethod = "email";   // "totp" | "email"
    /// <summary>
    /// Shared guard for SubmitPin, SubmitFullLogin, SubmitCode and SwitchToEmail, so a second Enter
    /// or click while a call is in flight does nothing; each of them clears it in finally, even
    /// when the call throws.
    /// </summary>
    private bool _busy;

    private ElementReference _cardRef;
    /// <summary>
    /// Focus can only be moved after the element has rendered, so SelectUser sets this flag and
    /// OnAfterRenderAsync acts on it.
    /// </summary>
    private bool _focusCardPending;

    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;

        // No offline bundle on this device → only the first (online) login makes
        // sense, so go straight to it without the tile list.
        if (!Auth.OfflineLoginAvailable)
        {
            _mode = Mode.Full;
            return;
        }

        // Offline login is available here, so the tile list is built from the cached bundles.
        _cachedUsers = Auth.GetCachedUsers();

        var last = Auth.LastUsername;
        if (last is not null)
        {
            // If the last username matches a cached bundle, the screen opens on that user's PIN
            // pad; otherwise it stays on the tiles.
            var match = _cachedUsers.FirstOrDefault(u => u.Username == last);
            if (match is not null) SelectUser(match);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusCardPending || (firstRender && _mode == Mode.Pin))
        {
            // The flag is cleared before the await, so later renders do not move focus again.
            _focusCardPending = false;
            // A failed focus call is caught and ignored, so it never fails the render.
            try
            {
                await _cardRef.FocusAsync();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The Changed event may be raised outside the renderer's context, so the re-render is routed
    /// through InvokeAsync and the returned task is discarded.
    /// </summary>
    private void OnLocChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Loc.Changed -= OnLocChanged;

    /// <summary>
    /// Gives the tile letter, for example "alice" gives "A", and an empty name gives "?".
    /// </summary>
    private static string Initial(string name) =>
        string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();

    // ---- navigation between modes ------------------------------------------

    private void SelectUser(StoredBundle user)
    {
        _selectedUser = user;
        _pin = "";
        _error = null;
        _mode = Mode.Pin;
        // Focus the screen so the keyboard keypad works without clicking first.
        _focusCardPending = true;
    }

    private void StartFullLogin()
    {
        _username = "";
        _password = "";
        _newPin = "";
        _error = null;
        _mode = Mode.Full;
    }

    private void BackToTiles()
    {
        // The list is reloaded because a PIN attempt that ends in BundleWiped or NoBundle comes
        // back here after changing what is stored.
        _cachedUsers = Auth.GetCachedUsers();
        _selectedUser = null;
        _error = null;
        _mode = Mode.Tiles;
    }

    // ---- keypad ------------------------------------------------------------

    private async Task OnCardKey(KeyboardEventArgs e)
    {
        if (_mode != Mode.Pin) return;

        // Only single-character keys from '0' to '9' count as digits; Enter submits only once at
        // least 4 digits are entered.
        if (e.Key.Length == 1 && e.Key[0] >= '0' && e.Key[0] <= '9')
            PadDigit(e.Key);
        else if (e.Key == "Backspace")
            PadBackspace();
        else if (e.Key == "Escape")
            BackToTiles();
        else if (e.Key == "Enter" && _pin.Length >= 4 && !_busy)
            await SubmitPin();
    }

    private void PadDigit(string d)
    {
        // Caps the PIN at 6 digits, so Enter submits 4 to 6 digits.
        if (_pin.Length >= 6) return;
        _pin += d;
        _error = null;
    }

    private void PadBackspace()
    {
        // Removes the last digit with a range; does nothing on an empty PIN.
        if (_pin.Length > 0) _pin = _pin[..^1];
    }

    private async Task SubmitPin()
    {
        if (_busy || _selectedUser is null) return;
        _busy = true;
        // Renders the busy state before the await, so the UI shows it while the check runs.
        StateHasChanged();
        try
        {
            var result = await Auth.LoginOfflineAsync(_selectedUser.Username, _pin);
            switch (result)
            {
                case OfflineLoginResult.Success:
                    // Re-check the server now that we're in.
                    _ = Auth.TryRefreshAsync();
                    break;
                case OfflineLoginResult.WrongPin:
                    _pin = "";
                    _error = "auth.errWrongPin";
                    break;
                case OfflineLoginResult.BundleWiped:
                    // BackToTiles clears _error, so the message is set after it; the same order is
                    // used after CancelMfa below.
                    BackToTiles();
                    _error = "auth.errWiped";
                    break;
                case OfflineLoginResult.Expired:
                    _pin = "";
                    _error = "auth.errExpired";
                    break;
                case OfflineLoginResult.NoBundle:
                    BackToTiles();
                    _error = "auth.errNoBundle";
                    break;
            }
        }
        finally { _busy = false; }
    }

    // ---- full login (first login / fresh account / forgot PIN) -------------

    private async Task SubmitFullLogin()
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        StateHasChanged();

        try
        {
            // Username and new PIN are trimmed, and the password is sent exactly as typed.
            var result = await Auth.LoginOnlineAsync(
                _username.Trim(), _password, _newPin.Trim(), Loc.Lang);

            // MfaRequired gives no error because the code step follows, and any result not listed
            // gets the generic key.
            _error = result switch
            {
                OnlineLoginResult.Success => null,
                OnlineLoginResult.InvalidCredentials => "auth.errCreds",
                OnlineLoginResult.ServerUnreachable => "auth.errServer",
                OnlineLoginResult.InvalidPin => "auth.errPin",
                OnlineLoginResult.MfaRequired => null,
                _ => "auth.errGeneric",
            };

            // Server wants a second factor: hide the login form and ask for the
            // code. The pending challenge holds which methods are available.
            if (result == OnlineLoginResult.MfaRequired)
            {
                var pending = Auth.PendingMfa;
                // With no pending challenge, the mode stays Full.
                if (pending is not null)
                {
                    // TOTP is preferred whenever it is offered, for example methods
                    // {"email","totp"} give "totp".
                    _mfaMethod = pending.Methods.Contains("totp") ? "totp" : "email";
                    _code    = "";
                    _errorArg = null;
                    _info    = null;
                    _mode    = Mode.Code;
                }
            }
        }
        finally { _busy = false; }
    }

    // ---- MFA code step -----------------------------------------------------

    private async Task OnCodeKeyDown(KeyboardEventArgs e)
    {
        // Enter submits only when the code has at least 6 characters after trimming.
        if (e.Key == "Enter" && !_busy && _code.Trim().Length >= 6)
            await SubmitCode();
    }

    private async Task SubmitCode()
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        _errorArg = null;
        _info = null;
        StateHasChanged();

        try
        {
            var result = await Auth.CompleteMfaAsync(_mfaMethod, _code);
            switch (result)
            {
                case MfaCompleteResult.WrongCode:
                    _code = "";
                    _error = "auth.mfaWrongCode";
                    // The count of attempts left becomes the argument of the wrong-code message.
                    _errorArg = Auth.LastAttemptsLeft.ToString();
                    break;
                case MfaCompleteResult.ChallengeDead:
                    CancelMfa();                       // back to the login form
                    _error = "auth.mfaExpired";
                    break;
                case MfaCompleteResult.ServerUnreachable:
                    _error = "auth.errServer";
                    break;
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Asks the server to email a fresh code. When it was sent the screen switches to
    /// the email method; otherwise the reason is shown so the user can retry.
    /// </summary>
    private async Task SwitchToEmail()
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        _errorArg = null;
        try
        {
            switch (await Auth.SendMfaEmailAsync())
            {
                case MfaEmailStatus.Sent:
                    // The method switches to email only after the server reports the mail as sent;
                    // on the other outcomes it stays as it was.
                    _mfaMethod = "email";
                    _code = "";
                    _info = "auth.mfaEmailSent";
                    break;
                case MfaEmailStatus.TooSoon:
                    _error = "auth.mfaTooSoon";
                    break;
                case MfaEmailStatus.MailFailed:
                    _error = "auth.mfaMailFailed";
                    break;
                case MfaEmailStatus.ChallengeDead:
                    CancelMfa();
                    _error = "auth.mfaExpired";
                    break;
            }
        }
        catch (HttpRequestException)
        {
            _error = "auth.errServer";
        }
        finally { _busy = false; }
    }

    private void CancelMfa()
    {
        _code = "";
        _errorArg = null;
        _info = null;
        _error = null;
        // Returns to the full form and keeps the typed username and password, because
        // StartFullLogin is not called.
        _mode = Mode.Full;
    }

    private enum Mode { Tiles, Pin, Full, Code }
}
