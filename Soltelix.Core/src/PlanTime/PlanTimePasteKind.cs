/*
 * Four paste kinds; Skip has value zero, so a default-initialized value means Skip.
 */
namespace Soltelix.Core.PlanTime;

public enum PlanTimePasteKind
{
    Skip,
    Time,
    Parameter,
    Note,
}
