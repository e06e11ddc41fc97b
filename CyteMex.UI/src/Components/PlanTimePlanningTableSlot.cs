using Soltelix.Core.PlanTime;
using Soltelix.Core.Z2;

namespace CyteMex.UI.Components;

/// <summary>
/// One page of the multi-page planning-table carousel. <c>Page</c> is the Z2
/// header page; Doc/Table/Unit are the slot's own editing bundle so its
/// per-slot isolation (decision 31) is preserved — the hosting cards wrap the
/// inner editor in a cascading-value provider keyed on this record instead of
/// mutating one shared editor's global Z2Selection/PlanTimeUnit.
/// </summary>
public sealed record PlanTimePlanningTableSlot(
    PlanTimeDocument Doc,
    PlanTimeTable Table,
    PlanTimeParameter RowParameter,
    PlanTimeParameter ColumnParameter,
    bool[,] OutOfRange,
    bool Standard,
    Z2TimeUnit Unit);
