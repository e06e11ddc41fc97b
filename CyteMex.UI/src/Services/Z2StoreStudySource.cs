using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// <summary>
/// Lists and loads the device's own Z2 analyses from the store.
/// </summary>
public sealed class Z2StoreStudySource : IZ2StudySource
{
    private readonly IZ2Store _store;

    public Z2StoreStudySource(IZ2Store store) => _store = store;

    /// <summary>
    /// The store is read synchronously, and both members return already-completed tasks to fit the
    /// async interface.
    /// </summary>
    public Task<IReadOnlyList<Z2StudyRef>> List() => Task.FromResult<IReadOnlyList<Z2StudyRef>>(
        _store.GetAnalyses()
            .Select(a => new Z2StudyRef(a.Id, a.Name, a.Header.StandardTaskId))
            .ToList());

    public Task<Z2Analysis> Load(Guid id) => Task.FromResult(_store.GetAnalysis(id));
}
