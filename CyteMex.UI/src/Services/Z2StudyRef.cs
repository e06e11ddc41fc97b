using Soltelix.Core;
using CyteMex.Data;

namespace CyteMex.UI.Services;

/// <summary>
/// A Z2-imported study, as much as the curve panel needs: its id, its display name and the
/// standard task behind the curve-family picker (none when the study has no task).
/// </summary>
public sealed record Z2StudyRef(Guid Id, string Name, Guid? StandardTaskId);

/// <summary>
/// Routes merge prompts from sync to whoever registered a handler; without one, every candidate
/// is kept separate.
/// </summary>
public sealed class MergeInteractionBridge : CyteMex.Sync.ISyncInteraction
{
    /// <summary>
    /// Setting this to null restores the default of keeping every candidate separate.
    /// </summary>
    public Func<IReadOnlyList<CyteMex.Sync.MergeCandidate>,
        Task<IReadOnlyDictionary<Guid, CyteMex.Sync.MergeDecision>>>? Handler { get; set; }

    /// <summary>
    /// The default keys each decision by DocumentId, so two candidates sharing a DocumentId make
    /// ToDictionary throw.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, CyteMex.Sync.MergeDecision>> PromptMerges(
        IReadOnlyList<CyteMex.Sync.MergeCandidate> candidates) =>
        Handler is null
            ? Task.FromResult<IReadOnlyDictionary<Guid, CyteMex.Sync.MergeDecision>>(
                candidates.ToDictionary(c => c.DocumentId, _ => CyteMex.Sync.MergeDecision.Defer))
            : Handler(candidates);
}
