/*
 * Keeps one Z2 recording checkpoint per analysis id: load, save and clear.
 */
namespace CyteMex.UI.Services;

public interface IZ2CheckpointStore
{
    Z2RecordingCheckpoint? Load(Guid analysisId);
    void Save(Z2RecordingCheckpoint checkpoint);
    void Clear(Guid analysisId);
}
