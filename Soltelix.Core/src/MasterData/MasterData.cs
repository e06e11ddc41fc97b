namespace Soltelix.Core.MasterData;

/// <summary>The master-data document: the entries of every registry.</summary>
public sealed class MasterData
{
    public Dictionary<MasterRegistry, List<MasterEntry>> Registries { get; set; } = new();

    public static MasterData Empty() => new();

    /// <summary>An unknown registry is an empty list rather than an exception.</summary>
    public IReadOnlyList<MasterEntry> Values(MasterRegistry registry) =>
        Registries.TryGetValue(registry, out var v) ? v : [];

    public MasterEntry? Find(MasterRegistry registry, Guid id) => Values(registry).FirstOrDefault(e => e.Id == id);
}

/// <summary>One registry entry; the person and asset fields apply to the registries that use them.</summary>
public sealed class MasterEntry
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Active { get; set; } = true;
    public Guid? ReferenceStudyId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PersonalId { get; set; }
    public string? Gender { get; set; }
    public int? Age { get; set; }
    public string? PreparationNumber { get; set; }
    public int? YearBuilt { get; set; }
    public string? TechnicalState { get; set; }
    public string? Material { get; set; }
    public string? InitialState { get; set; }
    public string? DrawingNumber { get; set; }
    public string? MaterialNumber { get; set; }
    public string? Dimensions { get; set; }
}
