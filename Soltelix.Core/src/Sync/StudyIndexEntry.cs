/*
 * Immutable index row with an id, type, name, sync keys (DeviceId, Version, UpdatedUtc), group and
 * item counts, and Purged and Deleted flags; Deleted defaults to false.
 */
namespace Soltelix.Core.Sync;

public sealed record StudyIndexEntry(
    Guid Id,
    string Type,
    string Name,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    string DeviceId,
    long Version,
    int GroupCount,
    int ItemCount,
    bool Purged,
    bool Deleted = false);
