/*
 * Renders the ModuleHome component as the whole page at the app's root route, passing it no
 * parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Components;

namespace CyteMex.App.Components;

[Route("/")]
public class Home : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModuleHome>(0);
        builder.CloseComponent();
    }
}
