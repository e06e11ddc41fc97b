using Soltelix.Core.Statistics;

namespace Soltelix.Core.PlanTime;

/// <summary>One point of a partial-regression plot: the parameter's value, the time adjusted for the other parameters,
/// and whether the point is included.</summary>
public sealed record PlanTimePartialPoint(double X, double AdjustedSeconds, bool Included);
