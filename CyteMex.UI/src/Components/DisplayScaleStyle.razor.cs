/*
 * Emits a style element holding the CSS that DisplayScaleService.Css returns for Percent, which
 * defaults to 100. Nothing is rendered when that CSS is null or empty.
 */
using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components
{
    // Renders the display-scale CSS.
    public class DisplayScaleStyle : ComponentBase
    {
        [Parameter] public int Percent { get; set; } = 100;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            var css = DisplayScaleService.Css(Percent);
            if (!string.IsNullOrEmpty(css))
            {
                __builder.OpenElement(0, "style");
                __builder.AddContent(1, css);
                __builder.CloseElement();
            }
        }
    }
}
