namespace Soltelix.Core.Mma;

/// <summary>One multi-moment study, saved whole as one document.</summary>
public sealed class MmaStudy
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public bool Purged { get; set; }
    public MmaConfidenceLevel Confidence { get; set; } = MmaConfidenceLevel.P95;
    public MmaRecordingMode RecordingMode { get; set; }
    /// <summary>Move on to the next point after each observation.</summary>
    public bool AutoAdvance { get; set; }
    public List<MmaActivity> Activities { get; set; } = new();
    public List<MmaObservationPoint> Points { get; set; } = new();
    public List<MmaCircuit> Circuits { get; set; } = new();
    public List<MmaObservation> Observations { get; set; } = new();
}
