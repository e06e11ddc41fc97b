/*
 * Settles a sync clash between a local and a remote copy of a document by comparing UpdatedUtc,
 * then Version, then DeviceId, and reports the winner and whether the two copies differed on any
 * key.
 */
namespace Soltelix.Core.Sync;

public sealed class ConflictResolution
{
    public required SyncDocument Winner { get; init; }
    public bool HadConflict { get; init; }
    public SyncDocument? Loser { get; init; }
}

/// <summary>
/// Deterministic last-writer-wins.
/// Precedence: UpdatedUtc → Version → DeviceId (ordinal).
/// </summary>
public static class ConflictResolver
{
    public static ConflictResolution Resolve(SyncDocument local, SyncDocument remote)
    {
        var comparison = local.UpdatedUtc.CompareTo(remote.UpdatedUtc);
        if (comparison == 0)
            comparison = local.Version.CompareTo(remote.Version);
        if (comparison == 0)
            comparison = string.CompareOrdinal(local.DeviceId, remote.DeviceId);

        // A full tie on all three keys is not a conflict: local wins and Loser stays null. Equal
        // times with versions 3 local and 5 remote give remote as winner and HadConflict true.
        var hadConflict = comparison != 0;
        var winner = comparison >= 0 ? local : remote;
        var loser = comparison >= 0 ? remote : local;
        return new ConflictResolution
        {
            Winner = winner,
            HadConflict = hadConflict,
            Loser = hadConflict ? loser : null,
        };
    }
}
