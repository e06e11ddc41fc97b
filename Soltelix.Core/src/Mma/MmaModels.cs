using Soltelix.Core.Categories;

namespace Soltelix.Core.Mma;

public class MmaObservationPoint
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class MmaActivity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? Description { get; set; }

    /// <summary>Assigned classification per dimension (one value each, shared across categories). Authoritative when a
    /// dimension's key is present — a present key with a null value means "explicitly unassigned (user)".</summary>
    public Dictionary<CategoryDimension, Guid?> CategoryTags { get; set; } = new();

    /// <summary>AI-auto-assigned dimensions. A dimension still here has no user decision, so the AI may revisit it;
    /// once classified it's removed from this set and from display. A user level counts per dimension regardless of
    /// whether that dimension's category is selected (selecting a new category adds columns; it never strips another
    /// category's user data).</summary>
    public HashSet<CategoryDimension> AiTags { get; set; } = new();
}

public sealed class MmaCircuit
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public List<Guid> PointIds { get; set; } = new();
}

public class MmaObservation
{
    public Guid Id { get; set; }
    public Guid ActivityId { get; set; }
    public Guid ObservationPointId { get; set; }
    public DateTime TimestampUtc { get; set; }
    public int RoundNumber { get; set; }
    /// <summary>When null, the reporting dialog applies the default study circuit.</summary>
    public Guid? CircuitId { get; set; }
}

public sealed record MmaCategoryResult(
    string Code,
    string Name,
    int Count,
    double Proportion,
    double AbsoluteHalfWidth,
    double? RelativeAccuracy);

/// <summary>
/// Per-activity counterpart of MmaCategoryResult, with the same figures.
/// </summary>
public sealed class MmaActivityResult
{
    public Guid ActivityId { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Count { get; init; }
    public double Proportion { get; init; }
    public double AbsoluteHalfWidth { get; init; }
    public double? RelativeAccuracy { get; init; }
}

/// <summary>
/// Stores only the z-value. 1.645, 1.96 and 2.576 are the two-sided normal quantiles for 90, 95 and
/// 99 percent.
/// </summary>
public sealed class MmaConfidenceLevel
{
    public double Z { get; }

    /// <summary>
    /// The constructor is private, so instances come only from the presets or Custom.
    /// </summary>
    private MmaConfidenceLevel(double z) => Z = z;

    public static readonly MmaConfidenceLevel P90 = new(1.645);
    public static readonly MmaConfidenceLevel P95 = new(1.96);
    public static readonly MmaConfidenceLevel P99 = new(2.576);

    /// <summary>
    /// Any z is accepted as given.
    /// </summary>
    public static MmaConfidenceLevel Custom(double z) => new(z);
}
