/*
 * Renders a back button that shows only an arrow and uses its label as both tooltip and accessible
 * name. A click uses the first action that is set: the caller's callback, then navigation to Href,
 * then the browser's history back.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace CyteMex.UI.Components;

public class BackButton : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Parameter] public string? Href { get; set; }
    [Parameter] public EventCallback OnClick { get; set; }
    [Parameter] public string Label { get; set; } = "Nazaj";
    [Parameter] public bool Disabled { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "nv-back");
        __builder.AddAttribute(3, "title", Label);
        __builder.AddAttribute(4, "aria-label", Label);
        // Blazor leaves the disabled attribute out entirely when the value is false.
        __builder.AddAttribute(5, "disabled", Disabled);
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Go));
        __builder.AddContent(7, "←");
        __builder.CloseElement();
    }

    private async Task Go()
    {
        if (OnClick.HasDelegate)
        {
            await OnClick.InvokeAsync();
            return;
        }

        // Only null falls through, so an empty Href is still navigated to.
        if (Href != null)
        {
            Nav.NavigateTo(Href);
            return;
        }

        // A JSException from the history call is swallowed, so a failed back navigation leaves the
        // page unchanged.
        try
        {
            await JS.InvokeVoidAsync("history.back");
        }
        catch (JSException)
        {
        }
    }
}
