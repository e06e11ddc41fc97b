using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Jezikovni izbirnik: zastavica trenutnega jezika in spustni seznam vseh jezikov iz <see cref="LocService"/>.
/// </summary>
public class LangSelector : ComponentBase, IDisposable
{
    [Inject]
    LocService Loc { get; set; } = null!;

    /// <summary>Dodaten CSS razred (npr. <c>"sidebar-lang"</c>), ki ga dodamo na <c>.app-lang-select</c>.</summary>
    [Parameter]
    public string CssClass { get; set; } = "";

    /// <summary>
    /// ISO-3166 država za posamezno ISO-639-1 kodo — za prikaz zastavice.
    /// </summary>
    static readonly Dictionary<string, string> FlagCountry = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sl"] = "SI", ["hr"] = "HR", ["en"] = "GB", ["de"] = "DE", ["it"] = "IT", ["fr"] = "FR", ["es"] = "ES",
        ["pt"] = "PT", ["nl"] = "NL", ["hu"] = "HU", ["cs"] = "CZ", ["sk"] = "SK", ["pl"] = "PL", ["sr"] = "RS",
        ["bs"] = "BA", ["mk"] = "MK", ["ro"] = "RO", ["bg"] = "BG",
    };

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "app-lang");

        // zastavica trenutnega jezika
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "app-lang-flag");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddContent(5, Flag(Loc.Lang));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n    ");

        // spustni seznam jezikov
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "class", "app-lang-select " + CssClass);
        builder.AddAttribute(9, "title", Loc["lang.label"]);
        builder.AddAttribute(10, "aria-label", Loc["lang.label"]);
        builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
        foreach (var (code, name) in Loc.Languages)
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", code);
            // This comparison is ordinal and case-sensitive, unlike the flag lookup. A Lang
            // differing only in case selects no option.
            builder.AddAttribute(14, "selected", code == Loc.Lang);
            builder.AddContent(15, name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Regijska-indikator emoji zastava za ISO kodo ('sl' → 🇸🇮); za neznano kodo vrne primarno kodo z velikimi črkami.</summary>
    public static string Flag(string lang)
    {
        if (string.IsNullOrWhiteSpace(lang)) return "";

        // jezikovni kod je lahko regionalen ('en-US' → 'en' → 🇬🇧); razdelimo na podčrtaj/pomišljaj
        var primary = lang.Split(['-', '_'])[0];
        // The lookup ignores case, so "EN-us" still maps to GB. An unlisted code such as "ja"
        // shows as "JA".
        if (!FlagCountry.TryGetValue(primary, out var country))
            return primary.ToUpperInvariant();                                     // generic: prikaži kodo z velikimi črkami kot legendo

        // Regional Indicator Symbols: dve črki države → zastavica emoji-ja
        return char.ConvertFromUtf32(RegionalIndicatorA + (country[0] - 'A'))
               + char.ConvertFromUtf32(RegionalIndicatorA + (country[1] - 'A'))
            ;
    }

    /// <summary>
    /// 127462 is U+1F1E6. Adding a letter's offset from 'A' gives that letter's indicator, so "SI"
    /// gives U+1F1F8 and U+1F1EE, a pair that renders as one flag.
    /// </summary>
    const int RegionalIndicatorA = 127462;    /* Regional Indicator Symbol Letter A (U+1F1E6) */

    /// <inheritdoc />
    protected override void OnInitialized() => Loc.Changed += OnLocChanged;

    /// <summary>
    /// Changed can be raised off the renderer's synchronization context, so the re-render goes
    /// through InvokeAsync.
    /// </summary>
    void OnLocChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// A null value falls back to "sl".
    /// </summary>
    void OnChange(ChangeEventArgs e) => Loc.SetLanguage(e.Value?.ToString() ?? "sl");

    /// <summary>
    /// Unsubscribing stops the service from calling back into a disposed component.
    /// </summary>
    public void Dispose() => Loc.Changed -= OnLocChanged;
}
