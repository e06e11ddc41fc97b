using System;

namespace Soltelix.Core.Sync;

/// <summary>
/// One study synced as its own document, keyed by the entity's GUID. It carries
/// the same Id/Type/Version/UpdatedUtc/DeviceId/CreatedUtc/Deleted envelope as
/// the other synced documents; the study itself travels in
/// <see cref="PayloadJson"/>.
/// </summary>
public sealed record StudyDetail(
    Guid Id,
    string Type,
    long Version,
    DateTime UpdatedUtc,
    string PayloadJson,
    string DeviceId,
    DateTime CreatedUtc,
    bool Deleted = false);
