using Soltelix.Core.PlanTime;

namespace CyteMex.UI.Components.PlanTime;

/// <summary>Parameter created by the take-over entry — name/unit/symbol already filled
/// from the study record, so the user edits in the normal screen instead of re-typing.</summary>
public sealed record PlanTimeTakeOverNewParameter(Guid StudyParameterId, string Name, string Unit, string Symbol = "");

/// <summary>New parameters (to add first) plus the points as built from the record stream.</summary>
public sealed record PlanTimeTakeOverResult(
    IReadOnlyList<PlanTimeTakeOverNewParameter> NewParameters,
    IReadOnlyList<PlanTimePoint> Points);
