/*
 * Answers every merge prompt without asking anyone, deferring each candidate so no conflict is
 * resolved automatically.
 */
namespace CyteMex.Sync;

/// <summary>The no-UI default: every conflict is deferred.</summary>
public sealed class DeferAllInteraction : ISyncInteraction
{
    /// <summary>
    /// Keys the result by DocumentId, so an empty list gives an empty map and a repeated id makes
    /// ToDictionary throw.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, MergeDecision>> PromptMerges(
        IReadOnlyList<MergeCandidate> candidates) =>
        Task.FromResult<IReadOnlyDictionary<Guid, MergeDecision>>(
            candidates.ToDictionary(c => c.DocumentId, _ => MergeDecision.Defer));
}
