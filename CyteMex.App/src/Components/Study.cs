/*
 * Maps /study/{guid} to MmaStudyView and passes the route's Id through. Because of the guid
 * constraint, a segment that is not a GUID does not match this route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Components;

namespace CyteMex.App.Components;

[Route("/study/{Id:guid}")]
public class Study : ComponentBase
{
    [Parameter]
    public Guid Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MmaStudyView>(0);
        builder.AddComponentParameter(1, "Id", Id);
        builder.CloseComponent();
    }
}
