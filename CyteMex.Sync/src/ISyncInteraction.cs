using CyteMex.Data;

namespace CyteMex.Sync;

public enum MergeDecision { Accept, Defer }

/// <summary>
/// Asks the user which parked merges to apply.
/// </summary>
public interface ISyncInteraction
{
    /// <summary>
    /// Documents missing from the result are treated as deferred.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, MergeDecision>> PromptMerges(
        IReadOnlyList<MergeCandidate> candidates);
}
