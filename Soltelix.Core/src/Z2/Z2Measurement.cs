using Soltelix.Core.Categories;

namespace Soltelix.Core.Z2;

// Ported from Z2Measurement.cs.
/// <summary>One cell of the matrix. It owns its section membership.</summary>
public sealed class Z2Measurement
{
    public Guid Id { get; set; }
    public Guid SectionId { get; set; }
    public int CycleNumber { get; set; }
    /// <summary>
    /// The form takes a span to run from the previous measurement's frame in list order up to this
    /// one.
    /// </summary>
    public double FrameSeconds { get; set; }
    public int Performance { get; set; } = 100;
    /// <summary>
    /// On the form a quantity of zero or less is treated as 1.
    /// </summary>
    public double Quantity { get; set; } = 1;
    public bool Valid { get; set; } = true;
    public bool UseForEpsilon { get; set; } = true;
    /// <summary>A value per parameter, keyed by the parameter's id.</summary>
    public Dictionary<Guid, double> ParameterValues { get; set; } = new Dictionary<Guid, double>();
}
