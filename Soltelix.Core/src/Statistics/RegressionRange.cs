/*
 * Models an inclusive numeric range and builds one from the smallest and largest finite values of
 * a sequence.
 */
using Soltelix.Core.Categories;
using Soltelix.Core.Sdd;

namespace Soltelix.Core.Statistics;

/// <summary>
/// A regression range [Min, Max].
/// </summary>
public sealed record RegressionRange(double Min, double Max)
{
    public bool Contains(double v) => v >= Min && v <= Max;

    public static RegressionRange? Of(IEnumerable<double> values)
    {
        // Drops NaN and infinities, so empty or all-non-finite input gives null.
        var list = values.Where(double.IsFinite).ToList();
        return list.Count == 0 ? null : new RegressionRange(list.Min(), list.Max());
    }
}
