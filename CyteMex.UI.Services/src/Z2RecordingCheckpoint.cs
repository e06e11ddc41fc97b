using System.Text.Json.Serialization;

namespace CyteMex.UI.Services;

/// <summary>
/// Estado pequeño del Z2 que se guarda para poder reanudar la cronometración.
/// Guarda la referencia de tiempo (ancla UTC + elapsed) y los contadores que
/// hacen que la cronometración sea reanudable tras matar la app.
/// </summary>
public sealed record Z2RecordingCheckpoint
{
    public Guid AnalysisId { get; init; }
    /// <summary>
    /// Elapsed time on resume is presumably AnchorElapsedSeconds plus the UTC time passed since
    /// AnchorUtc; both values must be saved together.
    /// </summary>
    public DateTime AnchorUtc { get; init; }
    public double AnchorElapsedSeconds { get; init; }
    public bool FirstLogDone { get; init; }
    public int CurrentCycle { get; init; }
    public Guid? SelectedSectionId { get; init; }

    /// <summary>
    /// Identificador de la medición que había quedado "en curso"
    /// (no cerrada) cuando se produjo el checkpoint. <c>null</c> si no había
    /// medición en curso.
    /// </summary>
    public Guid? LastMeasurementId { get; init; }

    /// <summary>
    /// Inicio de la interrupción técnica en curso, en segundos.
    /// </summary>
    public double? PendingInterruptionStartSec { get; init; }

    /// <summary>
    /// Puntuaciones por síntoma.
    /// </summary>
    public Dictionary<Guid, int> Ratings { get; init; } = new();

    /// <summary>
    /// Cantidades por resumen de desperdicio.
    /// </summary>
    public Dictionary<Guid, double> Quantities { get; init; } = new();

    /// <summary>
    /// Only the parameters the operator changed are kept; each entry is keyed by section and
    /// parameter.
    /// </summary>
    public List<Z2CheckpointParameter> Parameters { get; init; } = new();
}

/// <summary>
/// Un parámetro modificado por el operario en esta captura (SectionId +
/// ParameterId + Value).
/// </summary>
public sealed record Z2CheckpointParameter(Guid SectionId, Guid ParameterId, double Value);

/// <summary>
/// Store nulo: no guarda nada y nunca restaura.
/// </summary>
public sealed class NullZ2CheckpointStore : IZ2CheckpointStore
{
    /// <summary>
    /// Load always returns null, so callers must treat a missing checkpoint as a fresh start rather
    /// than an error.
    /// </summary>
    public Z2RecordingCheckpoint? Load(Guid analysisId) => null;
    /// <summary>
    /// Save discards the checkpoint, so a session using this store cannot resume after the app is
    /// closed.
    /// </summary>
    public void Save(Z2RecordingCheckpoint checkpoint) { }
    public void Clear(Guid analysisId) { }
}
