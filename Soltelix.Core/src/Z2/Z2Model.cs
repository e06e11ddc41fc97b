/*
 * Records for Z2 form data: a cell holds one measured value set, and a row collects one section's
 * cells by cycle with totals and averages.
 */
namespace Soltelix.Core.Z2;

public sealed record Z2FormCell(
    int L,
    double M,
    double TiSeconds,
    double FSeconds,
    bool Interrupted = false,
    Guid MeasurementId = default,
    bool Excluded = false,
    IReadOnlyDictionary<Guid, double>? ParameterValues = null)
{
    /// <summary>
    /// Null parameter values become an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<Guid, double> ParameterValues { get; init; } =
        ParameterValues ?? new Dictionary<Guid, double>();
}

public sealed record Z2FormRow(
    Z2Section Section,
    IReadOnlyList<Z2FormCell> CellsByCycle,
    int SumL,
    int Count,
    double SumTiSeconds,
    double AvgL,
    double AvgTiSeconds,
    double NormalTimeSeconds,
    IReadOnlyList<Z2Parameter> Parameters);
