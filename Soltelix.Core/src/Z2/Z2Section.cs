using Soltelix.Core.Categories;

namespace Soltelix.Core.Z2;

// Ported from Z2Section.cs.
/// <summary>A section of the study; one row of the cycle-time matrix.</summary>
public sealed class Z2Section
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Sorts the rows on the form. On a tie, list order decides.
    /// </summary>
    public int Order { get; set; }
    public string MeasurementPoint { get; set; } = "";
    public double DefaultQuantity { get; set; } = 1;   // pre-filled into new rows
    public int DefaultRating { get; set; } = 100;
    public Dictionary<CategoryDimension, Guid?> CategoryTags { get; set; } = new Dictionary<CategoryDimension, Guid?>();
    public bool Evaluate { get; set; } = true;
    public double TargetEpsilon { get; set; }      // 0 = none set
    public bool SumTimes { get; set; }
    public double? GraphMin { get; set; }                  // null = auto
    public double? GraphMax { get; set; }
    public string TimeTypeNote { get; set; } = "";
    public Guid? SectionTypeId { get; set; }
    public Guid? TimeTypeId { get; set; }
}
