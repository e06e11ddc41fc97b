/*
 * Checks the language catalogs embedded as resources in LocService's assembly, with Slovenian as
 * the reference throughout. It tests switching language at runtime and that the choice survives
 * into a new LocService. It checks that every built-in catalog has each Slovenian key with the
 * same {n} placeholders. It also checks that every key written as a literal in the source tree has
 * a Slovenian entry.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using CyteMex.Tests.Services;
using CyteMex.UI.Services;

namespace CyteMex.Tests.Resources;

public class LocCatalogTests
{
    [Fact]
    public void SetLanguage_SwitchesBetweenSlovenianAndEnglish_AndIsRemembered()
    {
        using var host = new ServiceHost();
        var loc = host.Get<LocService>();
        // A fresh database starts the service in Slovenian.
        Assert.Equal("Preimenuj", loc["act.rename"]);

        loc.SetLanguage("en");
        Assert.Equal("Rename", loc["act.rename"]);

        // The choice is saved: a new service (the next start) comes up in English.
        var next = new LocService(host.Get<IGridLayoutStore>(), host.Get<CyteMex.Data.IDocumentStore>(), host.Get<AuthState>());
        Assert.Equal("en", next.Lang);
        Assert.Equal("Rename", next["act.rename"]);
    }

    private static Dictionary<string, string> Catalog(string code)
    {
        // The resource name has the form CyteMex.Application.Lang.<code>.json. A missing resource
        // yields a null stream, which makes Deserialize throw.
        using var s = typeof(LocService).Assembly.GetManifestResourceStream("CyteMex.Application.Lang." + code + ".json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
    }

    [Fact]
    public void EachBuiltInCatalog_HasEveryKeyOfSlovenian_WithItsPlaceholders()
    {
        var sl = Catalog("sl");
        // Placeholder signature: the {n} tokens sorted and comma-joined, so order in the text does
        // not matter. For example "{1} of {0}" and "{0} and {1}" both give "{0},{1}".
        string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(m => m.Value).Order());
        foreach (var code in new[] { "sl", "hr", "en", "de" })
        {
            var catalog = Catalog(code);
            // Reports each offender as code:key, for keys that are missing or whose placeholders
            // differ, so one failure names all of them. The sl entry is compared with itself and
            // always passes.
            Assert.Empty(sl.Keys.Where(k => !catalog.TryGetValue(k, out var text) || Placeholders(text) != Placeholders(sl[k])).Select(k => code + ":" + k));
        }
    }

    [Fact]
    public void EveryLiteralKeyInTheCode_HasASlovenianEntry()
    {
        var sl = Catalog("sl");

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CyteMex.sln"))) root = Path.GetDirectoryName(root)!;
        // Matches Loc["key"] and Loc.F("key", ...) only when the key is a plain string literal.
        // Keys built at runtime are not seen.
        var key = new Regex(@"\bLoc(?:\.F\(|\[)""([^""]+)""\s*[\],)]");
        // Searches from the solution folder, found by climbing up from the test output directory.
        // Only .cs and .razor files count, and only when the path has a folder starting 001_ to
        // 006_. Files directly inside a folder named obj are skipped.
        var missing = Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories)
            .Where(f => (f.EndsWith(".cs") || f.EndsWith(".razor")) && Path.GetFileName(Path.GetDirectoryName(f)!) != "obj"
                        && Regex.IsMatch(f, @"[\\/]00[1-6]_"))
            .SelectMany(f => key.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value))
            .Where(k => !sl.ContainsKey(k))
            .Distinct().ToList();
        Assert.Empty(missing);
    }
}
