using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Components;

namespace CyteMex.App.Components;

/// <summary>
/// The target of the PlanTime list's links. The guid constraint means a malformed id fails to
/// match this route and falls through to NotFound.
/// </summary>
[Route("/plantime/{Id:guid}")]
public class PlanTimeStudy : ComponentBase
{
    [Parameter]
    public Guid Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hands the route id to PlanTimeView, which does all the rendering; back goes to the list.
        builder.OpenComponent<PlanTimeView>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.AddComponentParameter(2, "BackHref", "/plantime");
        builder.CloseComponent();
    }
}
