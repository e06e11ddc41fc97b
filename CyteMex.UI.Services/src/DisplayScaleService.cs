using System.Globalization;

namespace CyteMex.UI.Services;

/// <summary>
/// Display scale: pick 100 %, 90 % or 80 %. The user opts IN to a smaller
/// scale; the default — and the fallback for any missing or garbled value —
/// stays 100 %.
///
/// Only the screen zooms: <see cref="Css"/> emits a rule wrapped in
/// <c>@media screen</c>, so printed output always comes out 1:1 — nothing
/// that has to be physically exact is ever scaled.
///
/// The value rides two carriers so every page scales, not just the ones that
/// already use the shared style block:
///  - <b>zoom</b> scales the whole document, including the edit/configuration
///    pages that carry their own inline styles;
///  - <b>--ui-scale</b> exposes the factor to fixed dialogs and overlays, which
///    carry fixed widths and do not follow a blanket zoom on any engine.
/// </summary>
public sealed class DisplayScaleService : IDisposable
{
    /// <summary>The supported levels; the first is the default.</summary>
    public static readonly IReadOnlyList<int> Levels = [
        Default,
        90,
        80,
    ];

    public const int Default = 100;
    public const string PrefKey = "display-scale";

    private readonly IGridLayoutStore _prefs;
    private readonly AuthState _auth;

    public DisplayScaleService(IGridLayoutStore prefs, AuthState auth)
    {
        _prefs = prefs;
        _auth = auth;
        // This runs before anyone can subscribe, so the initial value raises no event anyone sees.
        ApplySavedPreference();
        // Every login, logout or reauth re-reads the preference so the current user's saved scale
        // takes over. Dispose detaches this handler.
        _auth.Changed += ApplySavedPreference;
    }

    /// <summary>100, 90 or 80.</summary>
    public int Percent { get; private set; } = Default;

    /// <summary>Raised once the scale value actually changes.</summary>
    public event Action? Changed;

    /// <summary>Set, normalise to a valid level, persist, notify. Values outside
    /// <see cref="Levels"/> collapse to <see cref="Default"/>.</summary>
    public void SetPercent(int percent)
    {
        percent = Normalize(percent);
        if (percent == Percent)
        {
            return;
        }
        Percent = percent;
        try
        {
            // This saves under the logged-in user's id, or under the same key CurrentUserId yields
            // when nobody is logged in.
            _prefs.Save(CurrentUserId, PrefKey, ToValue(percent));
        }
        catch
        {
            // A failure on this non-critical preference save must not
            // break the layout.
        }
        // The event fires even when saving failed; the in-memory scale still applies for this
        // session.
        Changed?.Invoke();
    }

    private void ApplySavedPreference()
    {
        string? raw = null;
        try
        {
            // The user's own value wins; otherwise the value saved while logged out is used.
            raw = _prefs.Load(CurrentUserId, PrefKey) ?? _prefs.Load(Guid.Empty, PrefKey);
        }
        catch
        {
            // Cosmetic default apply only — a failure keeps the default.
        }
        var resolved = Parse(raw);
        // No event fires when switching users who share the same scale.
        if (resolved == Percent)
        {
            return;
        }
        Percent = resolved;
        Changed?.Invoke();
    }

    private Guid CurrentUserId => _auth.CurrentUser?.Id ?? Guid.Empty;

    /// <summary>Parse a persisted value. Anything that is not a supported level
    /// — including a missing key, an empty string, or a non-numeric value —
    /// resolves to <see cref="Default"/>.</summary>
    public static int Parse(string? value)
    {
        // NumberStyles.Integer allows surrounding whitespace and a sign, so " 90" parses to 90 and
        // "-90" normalises to 100.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return Default;
        }
        return Normalize(parsed);
    }

    public static int Normalize(int percent) =>
        Levels.Contains(percent) ? percent : Default;

    /// <summary>
    /// Normalising here means only a supported level is ever persisted.
    /// </summary>
    public static string ToValue(int percent) =>
        Normalize(percent).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The scale rule, applied to <c>html</c> so one declaration covers the
    /// document-level mode class and the element class on every page.
    /// Returns an empty string at the default so <c>@Html.Raw(DisplayScaleService.Css(Percent))</c>
    /// renders nothing in the common case.
    /// </summary>
    public static string Css(int percent)
    {
        percent = Normalize(percent);
        if (percent == Default)
        {
            return "";
        }
        // For example, 90 gives "0.9" and the rule "@media screen{html{zoom:0.9;--ui-scale:0.9}}".
        // Doubled braces are literal braces in the interpolated string.
        var factor = (percent / 100.0).ToString("0.##", CultureInfo.InvariantCulture);
        return $"@media screen{{html{{zoom:{factor};--ui-scale:{factor}}}}}";
    }

    public void Dispose()
    {
        _auth.Changed -= ApplySavedPreference;
    }
}
