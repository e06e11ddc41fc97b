using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Shows the study list when the Mma module is on, otherwise redirects to the first
/// enabled module in Fallback order, or shows the off notice when none is on.
/// </summary>
public class ModuleHome : ComponentBase
{
    [Inject] private NavigationManager Nav   { get; set; } = null!;
    [Inject] private AuthState         State { get; set; } = null!;

    // MMA fills the page — no shell wrapper of its own.
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Must test the same module as OnInitialized, or the page could render the list and
        // redirect at once.
        if (Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, Soltelix.Core.Auth.TenantModules.Mma))
        {
            __builder.OpenComponent<MmaStudyList>(0);
            __builder.CloseComponent();
        }
        else if (Fallback is null)
        {
            // A non-MMA build with no enabled module reaching this shared
            // route — say so plainly rather than render a blank page.
            __builder.OpenComponent<ModuleOffNotice>(1);
            __builder.CloseComponent();
        }
        // else: redirecting in OnInitialized — render nothing for the flash.
    }

    // Preference order for the other modules: send them to their existing
    // page so the left rail still does something meaningful instead of
    // rendering MMA off-module.
    private string? Fallback =>
        Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, Soltelix.Core.Auth.TenantModules.Sdd) ? "/sdd"
        : Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, Soltelix.Core.Auth.TenantModules.Z2) ? "/z2"
        : Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, Soltelix.Core.Auth.TenantModules.Kim) ? "/kim"
        : null;

    protected override void OnInitialized()
    {
        if (Soltelix.Core.Auth.ModuleAccess.IsEnabled(State.CurrentUser, Soltelix.Core.Auth.TenantModules.Mma))
            return;
        // Navigation happens here rather than while rendering, which must not have side effects;
        // the render pass only leaves the page blank.
        if (Fallback is { } path)
            Nav.NavigateTo(path);
    }
}
