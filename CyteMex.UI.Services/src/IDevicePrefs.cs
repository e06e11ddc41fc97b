namespace CyteMex.UI.Services;

/// A small per-device key/value preferences store.
public interface IDevicePrefs
{
    /// <summary>
    /// Nullable result: callers must handle a key that was never set.
    /// </summary>
    string? Get(string key);
    void Set(string key, string value);
}
