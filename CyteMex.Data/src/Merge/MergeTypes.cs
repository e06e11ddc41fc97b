using System.Text.Json;

namespace CyteMex.Data.Merge;

/// <summary>
/// Per-aggregate merge contract: diffing a document into queued ops and replaying
/// queued ops onto the server copy.
/// </summary>
public interface IAggregateOps
{
    /// <summary>Ops taking <paramref name="oldJson"/> to <paramref name="newJson"/>.</summary>
    IReadOnlyList<OpRecord> Diff(string oldJson, string newJson);

    /// <summary>Apply <paramref name="ops"/> (ascending) to <paramref name="serverJson"/>
    /// using <paramref name="localJson"/> as the edited reference. Returns the result JSON
    /// plus the per-op outcomes.</summary>
    MergeResult Replay(string serverJson, string localJson, IReadOnlyList<OpRecord> ops);

    /// <summary>Display name for sync-pane messages (never used for merge logic).</summary>
    string NameOf(string json);
}

/// <summary>
/// Outcome of replaying one queued op; Replay gives one per op, and only InvalidOperation marks the
/// op itself as unusable.
/// </summary>
public enum ReplayResult
{
    /// <summary>The op applied cleanly.</summary>
    Applied,
    /// <summary>Server already holds the tablet's value for this field.</summary>
    AlreadyApplied,
    /// <summary>Another device changed the field too; the tablet's value wins.</summary>
    AppliedConflictTabletWon,
    /// <summary>The op's target is gone server-side; the op is dropped, not merged.</summary>
    SkippedTargetMissing,
    /// <summary>Malformed op (unknown kind, unparseable payload).</summary>
    InvalidOperation,
}
