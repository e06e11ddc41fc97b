using Soltelix.Core.Statistics;

namespace Soltelix.Core.PlanTime;

/// <summary>One parameter's partial regression — its line and its points.</summary>
public sealed record PlanTimePartial(Guid ParameterId, double Intercept, double Slope,
    IReadOnlyList<PlanTimePartialPoint> Points);
