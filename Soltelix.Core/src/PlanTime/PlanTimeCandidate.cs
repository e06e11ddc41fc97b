using Soltelix.Core.Statistics;

namespace Soltelix.Core.PlanTime;

/// <summary>A regression candidate for a parameter plot: the form applied to one parameter, or to all the parameters
/// (several-linear).</summary>
public sealed record PlanTimeCandidate(RegressionForm Form, Guid? ParameterId, RegressionFit Fit);
