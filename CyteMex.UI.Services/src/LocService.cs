using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using CyteMex.Data;
using Soltelix.Core;
using Soltelix.Core.Sync;

namespace CyteMex.UI.Services;

/// <summary>
/// UI translations. The Slovenian defaults are embedded from Application/Lang/*.json and used as a
/// fallback, so a language missing from the cached document still shows Slovenian, never raw keys.
/// Any language (including Slovenian) can be overlaid by a `Translations` sync document, which is also
/// how add-on languages arrive.
/// </summary>
public sealed class LocService : IDisposable
{
    public const string TranslationsType = "Translations";
    public const string DefaultLang = "sl";
    private const string PrefKey = "app-language";

    /// <summary>Raised after the active language (or a loaded document) changes; subscribers Refresh().</summary>
    public event Action? Changed;

    /// <summary>The built-in languages, always offered even with no translation document on the server.</summary>
    private static readonly (string Code, string Name)[] BuiltIn = [("sl", "Slovenščina"), ("hr", "Hrvatski"), ("en", "English"), ("de", "Deutsch")];

    private readonly IGridLayoutStore _prefs;
    private readonly IDocumentStore _docs;
    private readonly AuthState _auth;
    private readonly Assembly _asm = typeof(LocService).Assembly;

    private Dictionary<string, string> _current = [];
    private Dictionary<string, string> _fallback = [];

    /// <summary>
    /// The Slovenian catalog loads first so the indexer has a fallback, and _current shares it
    /// until a saved preference switches language. Re-applying on auth changes picks up each user's
    /// own language on sign-in.
    /// </summary>
    public LocService(IGridLayoutStore prefs, IDocumentStore docs, AuthState auth)
    {
        _prefs = prefs; _docs = docs; _auth = auth;
        _fallback = LoadCatalog(DefaultLang);
        _current = _fallback;
        ApplySavedPreference();
        _auth.Changed += ApplySavedPreference;
    }

    public string Lang { get; private set; } = DefaultLang;

    /// <summary>Built-in languages plus any translation documents on the server (code + display name).</summary>
    public IReadOnlyList<(string Code, string Name)> Languages
    {
        get
        {
            // Built-ins come first, so a document for a code already listed adds no entry. A
            // document with no readable code is skipped, and a missing name shows the code.
            var list = new List<(string Code, string Name)>(BuiltIn);
            foreach (var doc in _docs.GetByType(TranslationsType))
            {
                var (code, name) = ReadHeader(doc.PayloadJson);
                if (code is null || list.Exists(l => l.Code == code)) continue;
                list.Add((code, name ?? code));
            }
            return list;
        }
    }

    /// <summary>Translated string, falling back to Slovenian, then to the key itself.</summary>
    public string this[string key] => _current.TryGetValue(key, out var v) ? v : _fallback.TryGetValue(key, out var f) ? f : key;

    /// <summary>
    /// string.Format throws when the translation names a placeholder index beyond args.
    /// </summary>
    public string F(string key, params object[] args) => string.Format(this[key], args);

    public void SetLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || code == Lang) return;
        Lang = code;
        _current = LoadCatalog(code);
        ApplyCulture(code);
        // The language is saved under the signed-in user, or Guid.Empty before sign-in, which is
        // the fallback ApplySavedPreference reads. A failed save does not stop the switch.
        try { _prefs.Save(CurrentUserId, PrefKey, code); } catch { /* best-effort */ }
        Changed?.Invoke();
    }

    /// <summary>
    /// Switch the base language without writing the preference or changing the culture.
    /// </summary>
    public void UseLanguage(string code)
    {
        if (string.IsNullOrWhiteSpace(code) || code == Lang) return;
        Lang = code;
        // For Slovenian the loaded fallback is reused instead of reading the catalog again.
        _current = code == DefaultLang ? _fallback : LoadCatalog(code);
        Changed?.Invoke();
    }

    /// <summary>Re-read the active language's catalog (after a translations document is pulled).</summary>
    public void Reload()
    {
        // The fallback is reloaded too, since a Translations document may overlay Slovenian.
        _fallback = LoadCatalog(DefaultLang);
        _current = Lang == DefaultLang ? _fallback : LoadCatalog(Lang);
        Changed?.Invoke();
    }

    /// <summary>
    /// Adopt the signed-in user's saved language, or else the one saved before anyone signed in.
    /// </summary>
    private void ApplySavedPreference()
    {
        // With no saved value, such as after sign-out, the current language stays.
        var saved = _prefs.Load(CurrentUserId, PrefKey) ?? _prefs.Load(Guid.Empty, PrefKey);
        if (saved is null || saved == Lang) return;
        Lang = saved;
        _current = LoadCatalog(saved);
        ApplyCulture(saved);
        Changed?.Invoke();
    }

    /// <summary>The signed-in user's id, or <see cref="Guid.Empty"/> on the login screen.</summary>
    private Guid CurrentUserId => _auth.CurrentUser?.Id ?? Guid.Empty;

    /// <summary>Embedded defaults overlaid with the server's translation document, if any.</summary>
    private Dictionary<string, string> LoadCatalog(string code)
    {
        var map = new Dictionary<string, string>();
        // An add-on language has no embedded file, so its map holds only server strings and the
        // indexer fills the rest from Slovenian.
        var resource = "CyteMex.Application.Lang." + code + ".json";
        try
        {
            using var s = _asm.GetManifestResourceStream(resource);
            if (s is not null)
                foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? [])
                    map[kv.Key] = kv.Value;
        }
        catch { /* missing/invalid embedded catalog: start empty */ }

        // Server strings overlay embedded ones key by key, so a partial document keeps the
        // embedded text for keys it omits.
        try
        {
            var doc = _docs.Get(TranslationsId(code));
            if (doc is not null)
                foreach (var kv in ReadStrings(doc.PayloadJson))
                    map[kv.Key] = kv.Value;
        }
        catch { /* keep defaults */ }
        return map;
    }

    private static void ApplyCulture(string code)
    {
        try
        {
            // Only the UI culture changes, so number and date formatting are left as they were. An
            // unknown code makes the constructor throw, and the call is then ignored.
            var culture = new CultureInfo(code);
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch { /* unsupported language code: keep current culture */ }
    }

    /// <summary>Deterministic document id per language.</summary>
    public static Guid TranslationsId(string code)
        => new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("translations:" + code)));

    /// <summary>
    /// A code or name that is not a JSON string throws in GetString and drops both, which leaves
    /// the document out of Languages.
    /// </summary>
    private static (string? Code, string? Name) ReadHeader(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return (doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null,
                    doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() : null);
        }
        catch { return (null, null); }
    }

    private static Dictionary<string, string> ReadStrings(string json)
    {
        var map = new Dictionary<string, string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only string values under a top-level strings object count. If strings is not an
            // object, EnumerateObject throws and the document contributes nothing.
            if (!doc.RootElement.TryGetProperty("strings", out var strings)) return map;
            foreach (var kv in strings.EnumerateObject())
                if (kv.Value.ValueKind == JsonValueKind.String) map[kv.Name] = kv.Value.GetString()!;
        }
        catch { /* invalid document: contributes nothing */ }
        return map;
    }

    public void Dispose() => _auth.Changed -= ApplySavedPreference;
}
