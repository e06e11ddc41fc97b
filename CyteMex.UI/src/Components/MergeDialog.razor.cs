using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.Sync;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Review step for competing versions of documents: one card per document, with a
/// per-document choice. <see cref="OnDecided"/> fires once every card is decided.
/// </summary>
public partial class MergeDialog : IDisposable
{
    [Parameter]
    public IReadOnlyList<MergeCandidate> Candidates { get; set; } = Array.Empty<MergeCandidate>();

    /// <summary>Fires once, after the last card is decided, with the complete choices map.</summary>
    [Parameter]
    public EventCallback<IReadOnlyDictionary<Guid, MergeDecision>> OnDecided { get; set; }

    private readonly Dictionary<Guid, MergeDecision> _decisions = new();
    private bool _done;

    [Inject] private LocService Loc { get; set; } = null!;
    private ElementReference _card;

    protected override void OnInitialized() => Loc.Changed += OnLocChanged;

    /// <summary>
    /// Changed may be raised off the render context; InvokeAsync marshals the re-render.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Loc.Changed -= OnLocChanged;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focused once so Escape reaches the card's key handler without a click first.
        if (firstRender) await _card.FocusAsync();
    }

    private Task Decide(Guid id, MergeDecision d)
    {
        _decisions[id] = d;
        return _decisions.Count == Candidates.Count ? Finish() : Task.CompletedTask;
    }

    private Task AcceptAll()
    {
        // TryAdd keeps choices already made on single cards, so a document deferred earlier stays
        // deferred.
        foreach (var c in Candidates) _decisions.TryAdd(c.DocumentId, MergeDecision.Accept);
        return Finish();
    }

    private Task DeferAll()
    {
        foreach (var c in Candidates) _decisions[c.DocumentId] = MergeDecision.Defer;
        return Finish();
    }

    private Task Finish()
    {
        // OnDecided is reported at most once, even when all-buttons, Escape or a backdrop click
        // follow completion.
        if (_done) return Task.CompletedTask;
        _done = true;
        return OnDecided.InvokeAsync(_decisions);
    }
}
