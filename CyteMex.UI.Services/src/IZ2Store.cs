/*
 * Sets out what is stored for the active account's Z2 time studies. Each call after the
 * analysis-level ones is addressed by the analysis id first and then by the id of a section,
 * measurement, parameter or interruption. Add methods return the new object, and its id is the
 * handle that later update, delete or set calls take.
 */
using Soltelix.Core.Categories;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Services;

/// <summary>Persistencia del estudio Z2 de la cuenta activa.</summary>
public interface IZ2Store
{
    IReadOnlyList<Z2Analysis> GetAnalyses();
    Z2Analysis GetAnalysis(Guid id);
    Z2Analysis CreateAnalysis(string name);
    void DeleteAnalysis(Guid id);
    /// <summary>
    /// Deleted analyses are listed apart from GetAnalyses and are then either brought back by
    /// RestoreAnalysis or removed by PurgeAnalysis.
    /// </summary>
    IReadOnlyList<Z2Analysis> GetDeletedAnalyses();
    void RestoreAnalysis(Guid id);
    void PurgeAnalysis(Guid id);
    /// <summary>Duplica un analisis (todo o solo estructura). El nombre lo decide el caller.</summary>
    Z2Analysis DuplicateAnalysis(Guid id, bool includeData, string newName);

    // Catálogo de secciones
    Z2Section AddSection(Guid analysisId, string name);
    void DeleteSection(Guid analysisId, Guid sectionId);
    void SetSectionTag(Guid analysisId, Guid sectionId, CategoryDimension dim, Guid? categoryId);
    /// <summary>
    /// Name, measurement point and default quantity are all required, so callers pass the current
    /// values of any fields they leave unchanged.
    /// </summary>
    void UpdateSection(Guid analysisId, Guid sectionId, string name, string measurementPoint, double defaultQuantity);
    /// <summary>
    /// Takes the complete list of section ids in their new order, not a single move.
    /// </summary>
    void SetSectionOrder(Guid analysisId, IReadOnlyList<Guid> orderedSectionIds);
    void SetSectionDefaults(Guid analysisId, Guid sectionId, int defaultRating, double defaultQuantity);
    /// <summary>
    /// The target is given as a percentage, set per section.
    /// </summary>
    void SetSectionTargetEpsilon(Guid analysisId, Guid sectionId, double targetPercent);

    // Medición
    Z2Measurement AddMeasurement(Guid analysisId, Guid sectionId, int cycleNumber, double frameSeconds, int performance, double quantity, IReadOnlyDictionary<Guid, double>? parameterValues = null);
    /// <summary>
    /// The section is passed again, so an update can also set which section the reading belongs to.
    /// </summary>
    void UpdateMeasurement(Guid analysisId, Guid measurementId, Guid sectionId, int cycleNumber, double frameSeconds, int performance, double quantity);

    /// <summary>Borra una medición.</summary>
    void DeleteMeasurement(Guid analysisId, Guid measurementId);
    /// <summary>
    /// Validity and use for epsilon are two separate flags set together.
    /// </summary>
    void SetMeasurementValidity(Guid analysisId, Guid measurementId, bool valid, bool useForEpsilon);

    /// <summary>Marca inválidas las lecturas de una sección fuera de [minSeconds, maxSeconds].</summary>
    void InvalidateReadingsOutsideBand(Guid analysisId, Guid sectionId, double minSeconds, double maxSeconds);

    // Parámetros
    Z2Parameter AddParameter(Guid analysisId, Guid sectionId, string name, string symbol, string unit, double defaultValue);
    void UpdateParameter(Guid analysisId, Guid parameterId, string name, string symbol, string unit, double defaultValue);
    void RemoveParameter(Guid analysisId, Guid parameterId);
    /// <summary>
    /// The value is nullable, unlike the required default value in AddParameter.
    /// </summary>
    void SetMeasurementParameterValue(Guid analysisId, Guid measurementId, Guid parameterId, double? value);

    // Encabezado de cálculo
    void SetAllowances(Guid analysisId, double recoveryPercent, double personalPercent, double otherSeconds, double setupSeconds);
    /// <summary>
    /// Replaces the whole header object in one call.
    /// </summary>
    void SetHeader(Guid analysisId, Z2Header header);

    // Interrupciones del cronómetro
    Z2Interruption AddInterruption(Guid analysisId, double startSeconds, double stopSeconds, string description, bool counted);
    /// <summary>
    /// Start and stop are in seconds, and each interruption keeps its own counted flag.
    /// </summary>
    void UpdateInterruption(Guid analysisId, Guid interruptionId, double startSeconds, double stopSeconds, string description, bool counted);
    void DeleteInterruption(Guid analysisId, Guid interruptionId);

    /// <summary>Borra la grabación del cronómetro de un análisis Z2.</summary>
    void ClearRecording(Guid analysisId);
}
