using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;

namespace CyteMex.UI.Components;

/// <summary>
/// Direct link target for a saved Z2 analysis. The markup is
/// <code>&lt;Z2AnalysisView Id="Id" @key="Id" /&gt;</code>.
/// </summary>
[Route("/z2/{Id:guid}")]
public class Z2AnalysisPage : ComponentBase
{
    [Parameter] public Guid Id { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Z2AnalysisView>(0);
        __builder.AddComponentParameter(1, "Id", RuntimeHelpers.TypeCheck<Guid>(Id));
        // Keying on Id makes a move between two analyses rebuild the view instead of reusing one
        // holding the previous analysis's state.
        __builder.SetKey(Id);
        __builder.CloseComponent();
    }
}
