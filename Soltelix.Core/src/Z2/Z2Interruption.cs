namespace Soltelix.Core.Z2;

// Ported from Z2Interruption.cs.
/// <summary>an interval subtracted from observed time when inside a cycle's span</summary>
public sealed class Z2Interruption
{
    public Guid Id { get; set; }
    public string Description { get; set; } = "";
    public double StartSeconds { get; set; }
    public double StopSeconds { get; set; }
    /// <summary>
    /// If stop comes before start, the duration is 0, never negative.
    /// </summary>
    public double DurationSeconds => Math.Max(0, StopSeconds - StartSeconds);
    /// <summary>
    /// Only counted interruptions mark a span as overlapped on the form.
    /// </summary>
    public bool Counted { get; set; } = true;
    public string AllowanceGroup { get; set; } = "";
}
