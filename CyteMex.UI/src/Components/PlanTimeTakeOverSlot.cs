using Microsoft.AspNetCore.Components;
using Soltelix.Core.PlanTime;
using CyteMex.UI.Components.PlanTime;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// The Points tab's second <c>PlanTimeTakeOverEditor</c>: its own
/// PlanTimeMode's header doc, independent of the clock-drawing area's
/// editor (decision 37).
/// </summary>
public sealed record PlanTimeTakeOverSlot(
    PlanTimeDocument Doc,
    IZ2StudySource? Source,
    EventCallback<PlanTimeTakeOverResult> OnAdd,
    EventCallback OnClose);
