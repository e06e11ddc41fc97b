using Soltelix.Core.PlanTime;

namespace CyteMex.UI.Services;

/// PlanTime persistence, one document per Id.
public interface IPlanTimeStore
{
    /// <summary>
    /// Soft-deleted documents are listed through GetDeleted.
    /// </summary>
    IReadOnlyList<PlanTimeDocument> GetDocuments();
    PlanTimeDocument? GetDocument(Guid id);

    PlanTimeDocument Create(string name);
    /// Whole-document replace.
    void Save(PlanTimeDocument document);

    void Delete(Guid id); // soft until Purge
    IReadOnlyList<PlanTimeDocument> GetDeleted();
    void Restore(Guid id);
    void Purge(Guid id); // permanent
    /// <summary>
    /// Creates a new document named newName; includeData controls whether the source's content is
    /// copied.
    /// </summary>
    PlanTimeDocument Duplicate(Guid id, bool includeData, string newName);
}
