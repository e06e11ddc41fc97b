using Soltelix.Core.Kim;

namespace CyteMex.UI.Services;

/// Assessment storage boundary, so pages and tests can run against any
/// implementation.
public interface IKimStore
{
    IReadOnlyList<KimAssessment> GetAssessments();
    KimAssessment? GetAssessment(Guid id);

    KimAssessment CreateAssessment(string name);
    void Save(KimAssessment assessment);
    void DeleteAssessment(Guid id);

    // Soft-deleted assessments — listable and restorable.
    IReadOnlyList<KimAssessment> GetDeletedAssessments();
    void RestoreAssessment(Guid id);
    /// <summary>
    /// Removal with no restore, unlike DeleteAssessment, which leaves the assessment listed as
    /// deleted.
    /// </summary>
    void PurgeAssessment(Guid id);
    /// <summary>
    /// Creates a new assessment named newName; includeData controls whether the source's data is
    /// copied.
    /// </summary>
    KimAssessment DuplicateAssessment(Guid id, bool includeData, string newName);
}
