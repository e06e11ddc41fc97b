using Microsoft.AspNetCore.Components;
using Soltelix.Core.PlanTime;

namespace CyteMex.UI.Components;

/// <summary>
/// The Points tab's inner <c>PlanTimeTableCard</c> body: its own point
/// mode's doc plus the per-mode Add / Edit / Remove / RemoveMany /
/// TakeOver / Paste / Formula callbacks. Every optional piece surfaces
/// only in the Z2 row.
/// </summary>
public sealed record PlanTimePointsSlot(
    PlanTimeDocument Doc,
    EventCallback OnAdd,
    EventCallback<(Guid Id, Action<PlanTimePoint> Apply)> OnEdit,
    EventCallback<Guid> OnRemove,
    bool CanTakeOver,
    EventCallback OnTakeOver,
    EventCallback OnPaste,
    EventCallback<IReadOnlyList<Guid>> OnRemoveMany,
    EventCallback<(Guid Id, string Formula)> OnFormula);
