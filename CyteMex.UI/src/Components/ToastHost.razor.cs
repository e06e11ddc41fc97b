using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>
/// Shows the current transient notification as a polite live region, and nothing while
/// there is none.
///
/// The service announces through an event handler that is not the renderer's thread, so the
/// render goes through the dispatcher.
/// </summary>
public class ToastHost : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // With no current text nothing renders, not even an empty live region.
        if (Toast.Current is { } text)
        {
            __builder.OpenElement(0, "div");
            // The exit class is added while the text is still shown, so the leaving state renders
            // before the toast disappears.
            __builder.AddAttribute(1, "class", "app-toast " + (Toast.Leaving ? "app-toast-out" : ""));
            __builder.AddAttribute(2, "role", "status");
            __builder.AddAttribute(3, "aria-live", "polite");
            __builder.AddContent(4, text);
            __builder.CloseElement();
        }
    }

    protected override void OnInitialized() => Toast.Changed += OnChanged;

    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing keeps the service from calling StateHasChanged on a disposed component and
    /// from holding it alive.
    /// </summary>
    public void Dispose() => Toast.Changed -= OnChanged;
}
