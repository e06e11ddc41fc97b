using CyteMex.Data.Merge;

namespace CyteMex.Sync;

/// <summary>One document changed on two devices: what the incoming changes hold, and when and
///   where they came from.</summary>
public sealed record MergeCandidate(
    Guid DocumentId,
    string DocumentType,
    string DocumentName,
    bool IsLegacyReplace,
    IReadOnlyList<ChangeSummary> RemoteChanges,
    string RemoteDeviceId,
    DateTime RemoteUpdatedUtc,
    bool RemoteDeleted = false);
