using Soltelix.Core.Categories;

namespace Soltelix.Core.Sdd;

/// <summary>An activity in the analysis activity registry (t2-017).</summary>
public sealed class SddActivity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }

    /// <summary>Primary classification: the system the activity belongs to (t2-018.1.2.1).</summary>
    public Guid? SystemId { get; set; }

    /// <summary>Answered category values per dimension (t2-018.1.2.4).</summary>
    public Dictionary<CategoryDimension, Guid?> CategoryTags { get; set; } = new();

    /// <summary>Dimensions AI identified automatically (t2-018.6).</summary>
    public HashSet<CategoryDimension> AiTags { get; set; } = new();
}

/// <summary>One verification event (t2-014.5; SDD 5.17.6.1 "Events (t.z+)").</summary>
public sealed class SddEvent
{
    public Guid Id { get; set; }
    public DateTime TimestampUtc { get; set; }
    public Guid? ActivityId { get; set; }
    public int Index { get; set; } = 1;            // >= 1 (t2-014.4.2)
    public int Performance { get; set; } = 100;    // 0..100
    public string Description { get; set; } = "";

    /// <summary>false = interleaving event (not connected to predecessor, t2-014.4.2).</summary>
    public bool Connected { get; set; } = true;

    /// <summary>true = exclusive event (dropped in the "Exclusive Case" scenario, t2-015.1).</summary>
    public bool Exclusive { get; set; }

    /// <summary>Per-event dimension values overriding the default values (t2-018.3).</summary>
    public Dictionary<CategoryDimension, Guid?> CategoryOverrides { get; set; } = new();
}

/// <summary>SDD analysis aggregate root (SDD 5.17.3.1).</summary>
public sealed class SddAnalysis
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public List<SddActivity> Activities { get; set; } = new();
    public List<SddSystem> Systems { get; set; } = new();

    // Purge bookkeeping (t2-020.2).
    public bool Purged { get; set; }
    public string? ExternalRef { get; set; }
}

/// <summary>Pure helpers for classifying activities by category dimension,
/// driven by the kinds of the systems that reference them.</summary>
public static class SddClassification
{
    /// <summary>
    /// Declared before DefaultOrder because static initializers run in text order and DefaultOrder
    /// wraps this array; its sequence is also the tail order after a primary dimension.
    /// </summary>
    private static readonly CategoryDimension[] Order =
    {
        CategoryDimension.M, CategoryDimension.B, CategoryDimension.A, CategoryDimension.V,
        CategoryDimension.Custom,
    };

    /// <summary>Primary dimension of a system kind: Person→M, Machine→B, Product→A;
    /// null for any other or no kind.</summary>
    public static CategoryDimension? PrimaryDimension(SddSystemKind? kind) => kind switch
    {
        SddSystemKind.Person => CategoryDimension.M,
        SddSystemKind.Machine => CategoryDimension.B,
        SddSystemKind.Product => CategoryDimension.A,
        _ => (CategoryDimension?)null,
    };

    /// <summary>Per-system order of the category dimensions: the kind's primary dimension first,
    /// then the remaining ones in default order. No primary → default order.</summary>
    public static IReadOnlyList<CategoryDimension> DimensionOrder(SddSystemKind? kind)
    {
        var primary = PrimaryDimension(kind);
        // Kinds without a primary dimension get the shared DefaultOrder instance rather than a new
        // list.
        if (primary is null)
            return DefaultOrder;

        // Example: Machine gives B, M, A, V, Custom.
        var list = new List<CategoryDimension> { primary.Value };
        list.AddRange(Order.Where(d => d != primary.Value));
        return list.AsReadOnly();
    }

    /// <summary>The systems that reference the activity through their events.</summary>
    public static IReadOnlyList<SddSystem> ReferencingSystems(SddActivity activity, SddAnalysis analysis)
        => analysis.Systems.Where(s => s.Events.Any(e => e.ActivityId == activity.Id)).ToList();

    /// <summary>Number of distinct activities referenced by the system's events that have no value
    /// for the primary dimension of the system's kind. 0 when the kind has no primary dimension.</summary>
    public static int MissingPrimaryCount(SddAnalysis analysis, SddSystem system)
    {
        var primary = PrimaryDimension(system.Kind);
        if (primary is null) return 0;

        // Activity Ids must be unique, since ToDictionary throws on a duplicate key.
        var byId = analysis.Activities.ToDictionary(a => a.Id);
        // Events with no activity, or with an Id not in the analysis, are skipped. An activity hit
        // by several events counts once, and a missing dimension key counts as unanswered like a
        // null value.
        return system.Events
            .Where(e => e.ActivityId is { } id && byId.ContainsKey(id))
            .Select(e => byId[e.ActivityId!.Value])
            .DistinctBy(a => a.Id)
            .Count(a => a.CategoryTags.GetValueOrDefault(primary.Value) is null);
    }

    /// <summary>Dimensions still to be answered for an activity, in default order: those with catalog
    /// values and no value on the activity. Unless <c>allDimensions</c> is set and when referencing
    /// systems have primary dimensions, only V, Custom and those primary dimensions are kept.</summary>
    public static IReadOnlyList<CategoryDimension> RequestedDimensions(
        SddActivity activity, SddAnalysis analysis, CategoryCatalog catalog, bool allDimensions)
    {
        var fixedOrder = DefaultOrder;
        // Dimensions with no catalog values are never requested; a missing key and a null value
        // both leave a dimension open.
        var list = fixedOrder.Where(d => catalog.Values(d).Count > 0 && activity.CategoryTags.GetValueOrDefault(d) is null).ToList();
        if (allDimensions)
            return list;

        // Only systems whose events point at this activity contribute, and the set collapses
        // repeated primary dimensions.
        var primaries = ReferencingSystems(activity, analysis)
            .Select(s => PrimaryDimension(s.Kind))
            .OfType<CategoryDimension>()
            .ToHashSet();
        // No referencing system has a kind with a primary dimension, so every open dimension stays
        // requested.
        if (primaries.Count == 0)
            return list;

        // Example: referencing systems of kind Person and Machine keep open M, B, V and Custom but
        // drop A.
        return list.Where(d => d is CategoryDimension.V or CategoryDimension.Custom
            || primaries.Contains(d)).ToList();
    }

    /// <summary>The fixed dimension order used when no system pins one.</summary>
    public static IReadOnlyList<CategoryDimension> DefaultOrder { get; } = Array.AsReadOnly(Order);
}

/// <summary>Result row for one activity (SDD 5.17.8.2).</summary>
public sealed record SddActivityResult(
    Guid ActivityId,
    string Name,
    double TotalSeconds,
    double TimeFraction,
    int Count,
    double AvgSecondsPerOccurrence,
    string DurationHms);

/// <summary>One category row (t2-005): net sum, time fraction, occurrence count and fraction,
/// mean duration and HH:MM:SS.</summary>
public sealed record SddCategoryResult(
    string Code,
    string Name,
    double TotalSeconds,
    double TimeFraction,
    int Count,
    double CountFraction,
    double AvgSecondsPerOccurrence,
    string DurationHms);
