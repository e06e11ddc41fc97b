using System.Linq;
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// band de scores du formulaire KIM —
/// composant pur : il reçoit le résultat déjà calculé par le calculateur
/// et n'interprète rien. Hôte partagé par les deux points de montage
/// prévus (la popup flottante dans la coque et la vue entière dédiée à
/// l'écran large).
/// </summary>
public partial class KimMethodScore
{
    [Inject] private LocService Loc { get; set; } = default!;

    [Parameter, EditorRequired] public KimMethodOutcome Outcome { get; set; } = default!;

    /// <summary>
    /// vrai quand un panneau est ouvert (la popup de la coque ou la vue
    /// entière dédiée, peu importe lequel) — pilote seulement l'apparence
    /// du bouton de bascule, sans connaître le composant appelant
    /// </summary>
    [Parameter] public bool PanelShown { get; set; }

    /// <summary>
    /// bascule la popup flottante — câblée par la coque, absente dans la
    /// vue entière où le score n'a pas à s'ouvrir
    /// </summary>
    [Parameter] public EventCallback OnTogglePanel { get; set; }

    /// <summary>
    /// at most one decimal and no trailing zero, e.g. 12.0 gives "12" and 12.34 gives "12.3"; the
    /// separator follows the current culture
    /// </summary>
    public static string Points(double v) => v.ToString("0.#");

    /// <summary>
    /// la liste des mesures manquantes exposée par le calculateur
    /// (<c>KimMethodOutcome.Missing</c>) est résolue ici seulement, clé par
    /// clé (<c>kim.{qlf|talnea}.missing.{MissingName}</c> dans les
    /// ressources) — la correspondance nom→texte reste une affaire purement
    /// de présentation, sans logique métier du côté UI
    /// </summary>
    public static string MissingText(KimMethodOutcome outcome, LocService loc)
    {
        string form = outcome.Method.ToString().ToLowerInvariant();
        // empty names are skipped, which also keeps name[0] from failing. The fallback key
        // lowercases the first letter, e.g. "Weight" gives kim.{form}.weight. Names resolved by
        // neither key are dropped
        var parts = outcome.Missing
            .Where(name => !string.IsNullOrEmpty(name))
            .Select(name => Text(loc, $"kim.{form}.missing.{name}")
                ?? Text(loc, $"kim.{form}.{char.ToLowerInvariant(name[0])}{name[1..]}"))
            .OfType<string>()
            .ToList();
        // nothing resolved yields "", so the incomplete message stands alone; otherwise the list
        // is appended after a dash
        return parts.Count == 0 ? "" : " — " + loc.F("kim.results.missing", string.Join(", ", parts));
    }

    private static string? Text(LocService loc, string key)
    {
        var value = loc[key];
        // a lookup that returns the key unchanged counts as not found
        return value == key ? null : value;
    }
}
