// The per-device settings of the SDD AI suggestion feature — the enable toggle
// and the per-suggestion timeout.
//
// Device preferences: a TOGGLE + a TIMEOUT, naming no host, port, model or
// url. The Enabled default is OFF: anything but a stored "true" reads as off.
using System;
using CyteMex.UI.Services;

namespace CyteMex.UI.Services;

public sealed class SddAiSuggestSettings
{
    public const string EnabledKey = "sdd.aiSuggest.enabled";
    public const string TimeoutKey = "sdd.aiSuggest.timeoutSeconds";

    /// <summary>Default per-suggestion timeout.</summary>
    public const int DefaultTimeoutSeconds = 20;

    public const int MinTimeoutSeconds = 5;
    public const int MaxTimeoutSeconds = 120;
    private readonly IDevicePrefs _prefs;

    public SddAiSuggestSettings(IDevicePrefs prefs)
    {
        _prefs = prefs;
    }

    /// <summary>The only question the feature asks. Stored "true"/"false";
    /// anything else — missing, corrupted — reads as the OFF default.</summary>
    public bool Enabled
    {
        // The comparison is exact and case-sensitive, so a stored "True" or "1" reads as off.
        get => _prefs.Get(EnabledKey) == "true";
        set => _prefs.Set(EnabledKey, value ? "true" : "false");
    }

    /// <summary>The per-suggestion timeout in seconds, always inside
    /// [MinTimeoutSeconds]..[MaxTimeoutSeconds]; an unparseable stored value
    /// reads as the default.</summary>
    public int TimeoutSeconds
    {
        // Parseable values are clamped on read, so a stored "3" reads as 5 and "500" as 120; only
        // missing or non-integer text falls back to 20.
        get => int.TryParse(_prefs.Get(TimeoutKey), out var n) ? Math.Clamp(n, MinTimeoutSeconds, MaxTimeoutSeconds) : DefaultTimeoutSeconds;
        // Clamped before storing, so setting 1 stores "5".
        set => _prefs.Set(TimeoutKey, Math.Clamp(value, MinTimeoutSeconds, MaxTimeoutSeconds).ToString());
    }
}
