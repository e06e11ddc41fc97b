/*
 * Page for turning time-based one-time-password sign-in on and off for the current user, backed by
 * IMfaApi. Initialisation loads the status, and the render then shows one of five states in
 * priority order: load failure, loading, an enrolment in progress, enabled with a remove button,
 * or disabled with a begin button. Begin fetches an enrolment and turns its URI into an inline QR
 * SVG; Confirm sends the typed code and, on success, clears the enrolment and reloads the status;
 * Remove deletes the factor and reloads the status. Errors are stored as localisation keys and
 * translated at render time, so a language change relabels them too.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Soltelix.Core.Auth;
using CyteMex.UI.Services;
using QRCoder;

namespace CyteMex.UI.Components;

[Route("/dvostopenjska")]
public class MfaSettings : ComponentBase, IDisposable
{
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private IMfaApi Api { get; set; } = default!;

    /// <summary>Enrolment QR as inline SVG markup (no image fetch — offline-safe).</summary>
    private string _qrSvg = "";
    /// <summary>
    /// Null until the first status load succeeds; the render reads null as still loading.
    /// </summary>
    private MfaStatus? _status;
    /// <summary>
    /// Non-null while an enrolment awaits confirmation; it takes priority over the enabled and
    /// disabled views.
    /// </summary>
    private TotpEnrolment? _enrolment;
    private string _code = "";
    /// <summary>
    /// A localisation key, not display text; every place that shows it passes it through Loc.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Set around each API call so the buttons stay disabled until the call finishes.
    /// </summary>
    private bool _busy;
    private bool _loadFailed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mma-container");
        builder.AddAttribute(2, "style", "max-width:640px;margin:0 auto;padding:1rem");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mma-list-header");
        builder.AddAttribute(5, "style", "margin-bottom:1rem");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "mma-list-title");
        builder.AddAttribute(8, "style", "font-size:1.4rem");
        builder.AddContent(9, Loc["mfa.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "mma-list-subtitle");
        // Empty while the status is still loading, then the required or optional note.
        builder.AddContent(13, _status == null ? "" : _status.Required ? Loc["mfa.required"] : Loc["mfa.optional"]);
        builder.CloseElement();
        builder.CloseElement();

        if (_loadFailed)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "class", "auth-error");
            // _error is set together with _loadFailed, so it is non-null here.
            builder.AddContent(16, Loc[_error!]);
            builder.CloseElement();
        }
        else if (_status == null)
        {
            builder.OpenElement(17, "p");
            builder.AddAttribute(18, "class", "auth-hint");
            builder.AddContent(19, Loc["mfa.loading"]);
            builder.CloseElement();
        }
        else if (_enrolment != null)
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "auth-hint");
            builder.AddContent(22, Loc["mfa.scanHint"]);
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n        ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "mfa-qr-box");
            builder.AddAttribute(26, "style", "background:#fff;padding:12px;display:inline-block");
            // MarkupString inserts the SVG as raw markup instead of encoding it as text.
            builder.AddContent(27, (MarkupString)_qrSvg);
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n        ");

            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "auth-hint");
            builder.AddContent(31, Loc["mfa.secretHint"]);
            builder.AddContent(32, " ");
            builder.OpenElement(33, "code");
            builder.AddAttribute(34, "class", "mfa-secret");
            // The secret is shown as text as well, for entry without scanning the QR code.
            builder.AddContent(35, _enrolment.Secret);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n        ");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "auth-form");
            builder.OpenElement(39, "label");
            builder.AddAttribute(40, "class", "auth-label");
            builder.AddAttribute(41, "for", "mfa-confirm-code");
            builder.AddContent(42, Loc["mfa.confirmCode"]);
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n            ");
            builder.OpenElement(44, "input");
            builder.AddAttribute(45, "id", "mfa-confirm-code");
            builder.AddAttribute(46, "class", "auth-input");
            builder.AddAttribute(47, "inputmode", "numeric");
            builder.AddAttribute(48, "maxlength", "6");
            builder.AddAttribute(49, "value", BindConverter.FormatValue(_code));
            builder.AddAttribute(50, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _code = value!, _code));
            // Marks value as the attribute this binder updates, so the renderer keeps the
            // element's value in step with _code.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Errors during enrolment show inside the form; the check at the end of the render
            // skips them in this state.
            if (_error != null)
            {
                builder.OpenElement(51, "p");
                builder.AddAttribute(52, "class", "auth-error");
                builder.AddContent(53, Loc[_error]);
                builder.CloseElement();
            }

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "auth-form-actions");
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "type", "button");
            builder.AddAttribute(58, "class", "mma-btn");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEnrolment));
            builder.AddAttribute(60, "disabled", _busy);
            builder.AddContent(61, Loc["auth.back"]);
            builder.CloseElement();
            builder.AddMarkupContent(62, "\r\n            ");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "mma-btn mma-btn-primary mfa-confirm");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
            // Needs at least six characters after trimming; with maxlength 6, the input "12345 "
            // trims to five characters and stays disabled.
            builder.AddAttribute(67, "disabled", _busy || _code.Trim().Length < 6);
            builder.AddContent(68, Loc["mfa.confirm"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_status.TotpEnabled)
        {
            builder.OpenElement(69, "p");
            builder.AddAttribute(70, "class", "auth-hint");
            builder.AddContent(71, Loc["mfa.enabled"]);
            builder.CloseElement();
            builder.AddMarkupContent(72, "\r\n        ");
            builder.OpenElement(73, "button");
            builder.AddAttribute(74, "type", "button");
            builder.AddAttribute(75, "class", "mma-btn mfa-remove");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
            builder.AddAttribute(77, "disabled", _busy);
            builder.AddContent(78, Loc["mfa.remove"]);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(79, "p");
            builder.AddAttribute(80, "class", "auth-hint");
            builder.AddContent(81, Loc["mfa.disabled"]);
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n        ");
            builder.OpenElement(83, "button");
            builder.AddAttribute(84, "type", "button");
            builder.AddAttribute(85, "class", "mma-btn mma-btn-primary mfa-begin");
            builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Begin));
            builder.AddAttribute(87, "disabled", _busy);
            builder.AddContent(88, Loc["mfa.begin"]);
            builder.CloseElement();
        }

        // Shows errors from Begin, Remove or a failed status reload after a confirm, but not load
        // failures or enrolment errors, which appear above.
        if (_error != null && _enrolment == null && !_loadFailed)
        {
            builder.OpenElement(89, "p");
            builder.AddAttribute(90, "class", "auth-error");
            builder.AddContent(91, Loc[_error]);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the QR code at error-correction level Q, draws 4 pixels per module without a quiet
    /// zone, and adds the mfa-qr class to the svg tag so CSS can target it; the white padded box
    /// around it supplies the margin.
    /// </summary>
    public static string QrSvg(string uri)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.Q);
        return new SvgQRCode(data)
            .GetGraphic(4, "#000000", "#ffffff", false)
            .Replace("<svg ", "<svg class=\"mfa-qr\" ", StringComparison.Ordinal);
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribes before the await, so the handler is in place even if the load fails; Dispose
        // removes it.
        Loc.Changed += OnLocChanged;
        // Only HttpRequestException is caught here; it turns into the load-failure view.
        try
        {
            // The page renders as loading while this call is pending.
            _status = await Api.GetStatusAsync();
        }
        catch (HttpRequestException)
        {
            // Surface it (an error) rather than an infinite "loading" dead end.
            _loadFailed = true;
            _error = "auth.errServer";
        }
    }

    private void OnLocChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => Loc.Changed -= OnLocChanged;

    private async Task Begin()
    {
        // Clearing _error first keeps an earlier message from lingering; the render after the
        // first await shows the buttons disabled.
        _busy = true;
        _error = null;
        try
        {
            _enrolment = await Api.BeginTotpAsync();
            // A server failure leaves _enrolment null, so the error shows below the disabled view.
            _qrSvg = QrSvg(_enrolment.Uri);
            // Clears any code left from an earlier enrolment.
            _code = "";
        }
        catch (HttpRequestException)
        {
            _error = "auth.errServer";
        }
        finally { _busy = false; }
    }

    private async Task Confirm()
    {
        _busy = true;
        _error = null;
        try
        {
            // Trimmed the same way the button's length check trims it.
            if (await Api.ConfirmTotpAsync(_code.Trim()))
            {
                _enrolment = null;
                _qrSvg = "";
                _code = "";
                // Reloading switches the view to the enabled state; if this reload fails, the
                // error shows below the previous status because the enrolment is already cleared.
                _status = await Api.GetStatusAsync();
            }
            else
            {
                // Clearing the code disables the confirm button again until six new characters are
                // typed.
                _code = "";
                _error = "mfa.wrongCode";
            }
        }
        catch (HttpRequestException)
        {
            _error = "auth.errServer";
        }
        finally { _busy = false; }
    }

    private void CancelEnrolment()
    {
        // Local only: no API call is made, and the page returns to the status view.
        _enrolment = null;
        _qrSvg = "";
        _code = "";
        _error = null;
    }

    private async Task Remove()
    {
        _busy = true;
        _error = null;
        try
        {
            await Api.RemoveTotpAsync();
            // The status is reloaded rather than changed locally, so the view reflects what the
            // server reports.
            _status = await Api.GetStatusAsync();
        }
        catch (HttpRequestException)
        {
            _error = "auth.errServer";
        }
        finally { _busy = false; }
    }
}
