/*
 * Keeps string settings by key in the platform preferences; Get returns null only for a key never
 * stored, not an empty string.
 */
using CyteMex.UI.Services;

namespace CyteMex.App.Services;

/// <summary><see cref="IDevicePrefs"/> kept in the platform's preferences.</summary>
public sealed class MauiDevicePrefs : IDevicePrefs
{
    public string? Get(string key) => Preferences.Default.ContainsKey(key) ? Preferences.Default.Get(key, "") : null;

    public void Set(string key, string value) => Preferences.Default.Set(key, value);
}
