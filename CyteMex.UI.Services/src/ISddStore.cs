using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;

namespace CyteMex.UI.Services;

/// <summary>Persistencia del documento conocimiento (SDD) de la cuenta activa: actividades,
/// sistemas y eventos de cada análisis.</summary>
public interface ISddStore
{
    /// <summary>
    /// Only the active account's analyses are returned. Deleted ones are listed separately by
    /// GetDeletedAnalyses until they are restored or purged.
    /// </summary>
    IReadOnlyList<SddAnalysis> GetAnalyses();
    SddAnalysis GetAnalysis(Guid id);
    SddAnalysis CreateAnalysis(string name);
    /// <summary>
    /// DeleteAnalysis, RestoreAnalysis and PurgeAnalysis work as a pair of steps: a deleted
    /// analysis can still be restored, and purging is the permanent removal.
    /// </summary>
    void DeleteAnalysis(Guid id);
    IReadOnlyList<SddAnalysis> GetDeletedAnalyses();
    void RestoreAnalysis(Guid id);
    void PurgeAnalysis(Guid id);
    /// <summary>Duplica un analisis (todo o solo estructura). El nombre lo decide el caller.</summary>
    SddAnalysis DuplicateAnalysis(Guid id, bool includeData, string newName);

    SddActivity AddActivity(Guid analysisId, string name, Guid? systemId = null);
    void RenameActivity(Guid analysisId, Guid activityId, string name);
    void DeleteActivity(Guid analysisId, Guid activityId);
    void SetActivityTag(Guid analysisId, Guid activityId, CategoryDimension dim, Guid? categoryId, bool byAi = false);

    SddSystem AddSystem(Guid analysisId, string name, SddSystemKind kind);
    void RenameSystem(Guid analysisId, Guid systemId, string name);
    void DeleteSystem(Guid analysisId, Guid systemId);
    /// <summary>
    /// Scope only decides whether the system's activities are local or shared. It is a separate
    /// setting from the kind set by SetSystemKind.
    /// </summary>
    void SetSystemScope(Guid analysisId, Guid systemId, bool localActivities);
    /// <summary>Clasificá un sistema según su tipo (no define si tiene actividades
    /// locales o compartidas — eso es SetSystemScope).</summary>
    void SetSystemKind(Guid analysisId, Guid systemId, SddSystemKind kind);
    void SetSystemDescription(Guid analysisId, Guid systemId, string? description);

    /// <summary>
    /// Every event is addressed by both the analysis and the system, so an event id is always used
    /// together with its system id.
    /// </summary>
    SddEvent AddEvent(Guid analysisId, Guid systemId, Guid? activityId, DateTime timestampUtc, int performance, bool connected);
    void UpdateEvent(Guid analysisId, Guid systemId, Guid eventId, Guid? activityId, int performance, bool connected);
    void SetEventTime(Guid analysisId, Guid systemId, Guid eventId, DateTime timestampUtc);
    /// <summary>Cambia el índice de un evento a un valor arbitrario (sin desplazar nada).</summary>
    void SetEventIndex(Guid analysisId, Guid systemId, Guid eventId, int index);
    void SetEventDescription(Guid analysisId, Guid systemId, Guid eventId, string? description);
    void SetEventTag(Guid analysisId, Guid systemId, Guid eventId, CategoryDimension dim, Guid? categoryId);
    /// <summary>
    /// This removes the tag for one dimension only. Tags on the other dimensions stay as they are.
    /// </summary>
    void ClearEventTag(Guid analysisId, Guid systemId, Guid eventId, CategoryDimension dim);
    /// <summary>Marca o desmarca un evento como exclusivo.</summary>
    void SetEventExclusive(Guid analysisId, Guid systemId, Guid eventId, bool exclusive);
    void DeleteEvent(Guid analysisId, Guid systemId, Guid eventId);
    /// <summary>Restaura un evento borrado de la papelera.</summary>
    void RestoreEvent(Guid analysisId, Guid systemId, Guid eventId);
    /// <summary>Quita un evento de la papelera para siempre.</summary>
    void PurgeEvent(Guid analysisId, Guid systemId, Guid eventId);
    /// <summary>Purga los eventos borrados (papelera) de un sistema.</summary>
    void ClearRecycleBin(Guid analysisId, Guid systemId);
}
