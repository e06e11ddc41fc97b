using Microsoft.AspNetCore.Components;

namespace CyteMex.UI.Components;

/// Shared "working" indicator. One component so every action looks the
/// same: the product mark drawn inside the platform's own
/// DxWaitIndicator — no plain grey spinner anywhere. The tenant wordmark
/// is deliberately absent: pages are white-label, so the mark is the
/// whole of the in-context brand (same convention as
/// <see cref="ModuleOffNotice"/>).
public class SoltelixWait : ComponentBase
{
    [Parameter] public bool  Visible  { get; set; }
    [Parameter] public string CssClass { get; set; } = "";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // While hidden nothing is rendered at all, so the wait indicator only exists while work is
        // in progress.
        if (Visible)
        {
            __builder.OpenComponent<DevExpress.Blazor.DxWaitIndicator>(0);
            // Always true here, since visibility is already decided by the outer check.
            __builder.AddComponentParameter(1, "Visible", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(2, "AnimationType", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.WaitIndicatorAnimationType>(DevExpress.Blazor.WaitIndicatorAnimationType.Pulse));
            // The caller's class is appended to the base class and trimmed, so an empty CssClass
            // gives "soltelix-wait" with no trailing space.
            __builder.AddComponentParameter(3, "CssClass", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(("soltelix-wait " + CssClass).Trim()));
            __builder.AddAttribute(4, "Template", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Decorative mark, hidden from assistive technology and kept out of tab order; it
                // uses currentColor so CSS sets its colour.
                __builder2.AddMarkupContent(5, "<svg class=\"soltelix-wait-glyph\" viewBox=\"0 0 139.159 139.159\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"69.58\" cy=\"69.58\" r=\"60\" stroke=\"currentColor\" stroke-width=\"11\"></circle>\r\n                <polyline points=\"93.547,39.3 93.547,100.142 45.612,38.945 45.612,100.214\" stroke=\"currentColor\" stroke-width=\"11\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></polyline></svg>");
            }));
            __builder.CloseComponent();
        }
    }
}
