using System;
using System.Collections.Generic;

namespace CyteMex.Sync;

/// <summary>One document that needed attention during a merge.</summary>
public sealed record MergeNote(
    Guid DocumentId,
    string DocumentName,
    int Applied,
    int Conflicts,
    int Skipped,
    bool Fatal,
    bool Lost);

/// <summary>
/// What a pass did.
/// </summary>
public sealed record SyncReport(
    IReadOnlyList<MergeNote> Merges,
    int Deferred,
    IReadOnlyList<Guid> ChangedDocumentIds);
