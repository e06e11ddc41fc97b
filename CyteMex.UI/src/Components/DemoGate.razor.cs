/*
 * Collects demo signup and PIN-login input, posts it through a lazily imported JS module and turns
 * each answer into a localized error key or a phase change. Register and Login share the _busy,
 * _error and _errorArg state: each clears the error first and resets _busy in finally, whether the
 * call succeeds or fails. ErrorText reads _error and _errorArg back through LocService at render
 * time. The component subscribes to Loc.Changed when initialized and unsubscribes on disposal.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Demo registration and login gate. Posts through its JS module to the /demo endpoints;
/// a successful registration switches to the PIN phase, a successful login reloads the page.
/// </summary>
public partial class DemoGate : ComponentBase, IAsyncDisposable
{
    [Inject] private LocService        Loc { get; set; } = default!;
    [Inject] private IJSRuntime        JS  { get; set; } = default!;

    private string  _email = "";
    private string  _name = "";
    private string  _company = "";
    private string  _website = "";
    private string  _pin = "";
    private bool    _consent;
    private bool    _pinPhase;
    private bool    _busy;
    private string? _error;
    private string? _errorArg;
    private IJSObjectReference? _module;

    /// <summary>
    /// Only valid while _error is set; when TrialError has filled _errorArg, the localized text is
    /// treated as a format string and the date fills its placeholder.
    /// </summary>
    private string ErrorText
        => _errorArg is not null
            ? string.Format(Loc[_error!], _errorArg)
            : Loc[_error!];

    /// <summary>
    /// Whitespace-only name or company fails after Trim, and any '@' anywhere in the email passes,
    /// so "a@" is accepted here.
    /// </summary>
    private bool CanRegister
        => _consent
           && _email.Contains('@')
           && _name.Trim().Length > 0
           && _company.Trim().Length > 0;

    protected override void OnInitialized()
        => Loc.Changed += OnLocChanged;

    // The language picker lives next to the form; its LocService already drives every
    // static string, so only the module needs pointing at the new language.
    private void OnLocChanged()
        => InvokeAsync(async () =>
        {
            StateHasChanged();
            try
            {
                await (await Module()).InvokeVoidAsync("setLang", Loc.Lang);
            }
            catch { /* best effort */ }
        });

    /// <summary>
    /// Clears the error along with the phase switch, so a message from one phase is never shown in
    /// the other.
    /// </summary>
    private void SwitchPhase(bool pin)
    {
        _pinPhase = pin;
        _error    = null;
        _errorArg = null;
    }

    /// <summary>
    /// The first call imports the module and stores it in _module; later calls reuse it, and
    /// DisposeAsync releases it.
    /// </summary>
    private async Task<IJSObjectReference> Module()
        => _module ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/CyteMex.UI/Components/DemoGate.razor.js");

    private async Task Register()
    {
        _busy     = true;
        _error    = null;
        _errorArg = null;

        try
        {
            var res = await (await Module()).InvokeAsync<GateResponse>("post", "/demo/register",
                new
                {
                    email    = _email,
                    name     = _name,
                    company  = _company,
                    consent  = _consent,
                    website  = _website,
                });

            if (res.Status == 200)
            {
                _pinPhase = true;
                return;
            }

            // A null or unrecognized Reason falls through to demo.errInvalid.
            _error = res.Reason switch
            {
                "rate"      => "demo.errRate",
                "mail"      => "demo.errMail",
                "ip"        => "demo.errIp",
                "trialover" => TrialError(res),
                _           => "demo.errInvalid"
            };
        }
        catch
        {
            // Any exception, including a failed module import, is reported with the mail error
            // key.
            _error = "demo.errMail";
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task Login()
    {
        _busy     = true;
        _error    = null;
        _errorArg = null;

        try
        {
            var module = await Module();
            // Only the PIN is trimmed; the email is sent exactly as typed.
            var res = await module.InvokeAsync<GateResponse>("post", "/demo/login", new { email = _email, pin = _pin.Trim() });
            if (res.Status == 200)
            {
                // On success the page reloads, and the return skips the error mapping; finally
                // still clears _busy.
                await module.InvokeVoidAsync("reload");
                return;
            }

            _error = res.Reason switch
            {
                "wrongpin"  => "demo.errPin",
                "expired"   => "demo.errExpired",
                "trialover" => TrialError(res),
                _           => "demo.errUnknown"
            };
        }
        catch
        {
            _error = "demo.errUnknown";
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>Formats the reopen date into the localized trial message.</summary>
    private string TrialError(GateResponse res)
    {
        // Without a reopen date, _errorArg stays null, so ErrorText shows the key's text without
        // formatting.
        if (res.ReopensUtc is not { } until)
            return "demo.errTrial";

        CultureInfo culture;
        try
        {
            // A language code that .NET does not recognize falls back to the invariant culture.
            culture = CultureInfo.GetCultureInfo(Loc.Lang);
        }
        catch (CultureNotFoundException)
        {
            culture = CultureInfo.InvariantCulture;
        }

        // "d" is the culture's short date pattern, so the invariant culture renders MM/dd/yyyy.
        _errorArg = until.ToLocalTime().ToString("d", culture);
        return "demo.errTrialReopen";
    }

    public async ValueTask DisposeAsync()
    {
        Loc.Changed -= OnLocChanged;
        try
        {
            // _module is null if no call ever imported it, and then there is nothing to release.
            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch { /* best effort */ }
    }

    /// <summary>Answer of POST /demo/register and /demo/login.</summary>
    private sealed record GateResponse(int Status, string? Reason, DateTime? ReopensUtc);
}
