using System.Collections.Concurrent;

namespace CyteMex.UI.Services;

/// <summary>
/// Shared live-recording state across windows (singleton). Records which window is the live recorder of an analysis;
/// the last claim wins, and a claim is released only by the window that holds it. The owner is kept as a plain object
/// so no UI view type is needed here.
/// </summary>
public sealed class Z2LiveRecordings
{
    /// <summary>
    /// The key is the analysis and the value is the owning window. A Claim overwrites the current
    /// owner without checking it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, object> _owners = new();

    /// <summary>Claim/transfer the live recording of an analysis to this owner window.</summary>
    public void Claim(Guid analysisId, object owner) => _owners[analysisId] = owner;

    /// <summary>True when this window is the live recorder of the analysis.</summary>
    public bool IsOwner(Guid analysisId, object owner) => _owners.TryGetValue(analysisId, out var cur) && ReferenceEquals(cur, owner);

    /// <summary>Release the claim if this owner holds it (its window closed / analysis closed).</summary>
    public void Release(Guid analysisId, object owner) => _owners.TryRemove(new KeyValuePair<Guid, object>(analysisId, owner));
}
