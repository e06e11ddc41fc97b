using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;
using Soltelix.Core.Kim;

namespace CyteMex.UI.Components.Kim;

/// <summary>
/// editor des mesures du quotidien rattaché au Mouvement 3 (KIM)
/// — séparé du <c>KimMethodForm</c> : l'intégration (le
/// JSON <c>mven08.avisurl</c>) est en suspens côté métier, donc ce bloc
/// n'écrit pas encore dans le formulaire, il est montable séparément le
/// temps de trancher
/// </summary>
public partial class KimMeasuresEditor
{
    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>
    /// les mesures individuellement modifiables (<c>KimMeasure.Text</c>, la
    /// date, le responsable), sans recalcul du QLF ;
    /// l'identifiant stable de chaque mesure (<c>Id</c>) sert de clé de
    /// rendu (<c>@key</c>) — un index de liste ne suffit pas à suivre les
    /// saisies attachées à la même mesure quand la liste s'allonge
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<KimMeasure> Measures { get; set; } = [];

    /// <summary>
    /// ajoute une mesure vide ; le parent crée le <c>KimMeasure</c> (un
    /// identifiant neuf) et l'ajoute à <c>Measures</c>
    /// </summary>
    [Parameter] public EventCallback OnAdd { get; set; }

    /// <summary>
    /// modifie une mesure par son identifiant stable (le libellé a minima ;
    /// saisie immédiate) — le parent résout l'identifiant dans sa propre
    /// liste et applique la modification, au lieu d'envoyer une copie figée
    /// de la mesure (une saisie en cours sur une mesure pouvait sinon clore
    /// sa propre édition et écrire l'ancienne valeur de l'autre mesure dans
    /// la liste)
    /// </summary>
    [Parameter] public EventCallback<(Guid Id, Action<KimMeasure> Change)> OnEdit { get; set; }

    /// <summary>
    /// retire une mesure dans la liste, par son identifiant stable. Le
    /// booléen indique si la saisie est du travail réel à confirmer
    /// (libellé, date ou personne responsable remplis)
    /// — la confirmation est gérée ici, le
    /// parent reçoit la décision déjà arrêtée
    /// </summary>
    [Parameter] public EventCallback<(Guid Id, bool NeedsConfirm)> OnRemove { get; set; }

    /// <summary>
    /// l'identifiant en attente de confirmation de suppression (une seule à
    /// la fois)
    /// </summary>
    private Guid? _confirm;

    /// <summary>
    /// null becomes "" and surrounding whitespace is dropped, e.g. "  abc " gives "abc"
    /// </summary>
    private static string Text(string? value) => (value ?? "").Trim();

    /// <summary>
    /// transmet la modification de l'identifiant donné au parent, qui la
    /// résout dans sa propre liste
    /// </summary>
    private Task Change(Guid id, Action<KimMeasure> change)
        => OnEdit.InvokeAsync((id, change));

    private Task AskRemove(KimMeasure m)
    {
        _confirm = null;
        // only one confirmation is pending at a time, so asking to delete any measure first drops
        // a prompt left open on another one
        if (KimBlank.IsBlank(m))
        {
            // a blank measure goes to the parent at once, flagged false, with no prompt
            return OnRemove.InvokeAsync((m.Id, false));
        }
        // a filled-in measure is only marked here, so the markup swaps its delete button for
        // confirm and cancel; the parent hears nothing until Confirm
        _confirm = m.Id;
        return Task.CompletedTask;
    }

    private Task Confirm(Guid id)
    {
        // the prompt closes before the parent receives the decision
        _confirm = null;
        return OnRemove.InvokeAsync((id, true));
    }
}
