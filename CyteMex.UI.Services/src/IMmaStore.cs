/*
 * Declares storage for MMA studies: listing, soft delete with restore and permanent purge, and
 * duplication. It also covers per-study edits to activities, observation points, recorded
 * observations, circuits and recording settings. Every mutator after CreateStudy takes the study's
 * id first.
 */
using Soltelix.Core.Categories;
using Soltelix.Core.Mma;

namespace CyteMex.UI.Services;

/// MMA observation storage boundary — CRUD plus the recording and circuit
/// mutation helpers.
public interface IMmaStore
{
    IReadOnlyList<MmaStudy> GetStudies();
    MmaStudy? GetStudy(Guid id);
    MmaStudy CreateStudy(string name);
    void DeleteStudy(Guid id); // soft until PurgeStudy

    IReadOnlyList<MmaStudy> GetDeletedStudies();
    void RestoreStudy(Guid id);
    void PurgeStudy(Guid id); // permanent
    MmaStudy DuplicateStudy(Guid id, bool includeData, string newName);

    MmaActivity AddActivity(Guid studyId, string name, string? category = null);
    MmaObservationPoint AddPoint(Guid studyId, string name);
    /// <summary>
    /// roundNumber defaults to 0 and circuitId to null, so callers can leave both out.
    /// </summary>
    void RecordObservation(Guid studyId, Guid activityId, Guid pointId,
        int roundNumber = 0, Guid? circuitId = null);
    void UndoLast(Guid studyId);
    void SetConfidence(Guid studyId, MmaConfidenceLevel level);
    void SetRecordingMode(Guid studyId, MmaRecordingMode mode);
    MmaCircuit AddCircuit(Guid studyId, string name);
    void RenameCircuit(Guid studyId, Guid circuitId, string name);
    void DeleteCircuit(Guid studyId, Guid circuitId);
    void AddPointToCircuit(Guid studyId, Guid circuitId, Guid pointId);
    void RemovePointFromCircuit(Guid studyId, Guid circuitId, Guid pointId);
    /// <summary>
    /// delta is an int offset for moving the point within that circuit.
    /// </summary>
    void MovePointInCircuit(Guid studyId, Guid circuitId, Guid pointId, int delta);
    void SetAutoAdvance(Guid studyId, bool on);
    /// <summary>
    /// The categoryId parameter is nullable, so null is a valid argument here.
    /// </summary>
    void SetActivityTag(Guid studyId, Guid activityId, CategoryDimension dim, Guid? categoryId);
}
