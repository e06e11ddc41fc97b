using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// <summary>Floating in-app help window: the static guide inside an overlay.
/// The document is the per-language <c>help/{lang}.html</c>, served as a plain
/// static asset of this library, so the help window reads exactly like the
/// standalone HTML guides without re-implementing the guide layout in Blazor.
/// Opening it does not navigate: the page behind stays mounted, so working on
/// a receipt and reading its guide are simultaneous.
/// It follows the app language live — when <see cref="LocService.Changed"/>
/// fires the <c>src</c> recomputes and the iframe reloads in the new tongue.
/// </summary>
public class HelpViewer : ComponentBase, IDisposable
{
    private ElementReference _root;
    private bool _wasOpen;

    [Inject] private LocService Loc { get; set; } = default!;

    /// <summary>Whether the overlay is shown; the host renders this component
    /// unconditionally and drives visibility from here.</summary>
    [Parameter] public bool Open { get; set; }

    /// <summary>Fired for every request to dismiss: the close button or
    /// Escape.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendering nothing while closed also unmounts the iframe, so each open loads the guide
        // fresh.
        if (!Open)
            return;

        string title = Loc["nav.help"];
        string closeLabel = Loc["help.close"];

        // Dialog container: focusable so Escape reaches the key handler.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "help-viewer");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-label", title);
        // -1 lets FocusAsync focus the div without adding it to the Tab order.
        builder.AddAttribute(5, "tabindex", "-1");
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        builder.AddElementReferenceCapture(7, value => _root = value);

        // Title bar with the close button.
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "help-viewer-bar");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "help-viewer-title");
        builder.AddContent(12, title);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n            ");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "help-viewer-close");
        builder.AddAttribute(17, "title", closeLabel);
        builder.AddAttribute(18, "aria-label", closeLabel);
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(20, "✕");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");

        // The guide itself, in the current app language.
        builder.OpenElement(22, "iframe");
        builder.AddAttribute(23, "class", "help-viewer-frame");
        // Static web assets of the CyteMex.UI library are served under _content/CyteMex.UI/;
        // e.g. Lang "de" gives _content/CyteMex.UI/help/de.html.
        builder.AddAttribute(24, "src", "_content/CyteMex.UI/help/" + Loc.Lang + ".html");
        builder.AddAttribute(25, "title", title);
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The help document lives inside an iframe, so it reloads (and
        // re-fetches) on every language change: the rendered guide always
        // matches the app language.
        Loc.Changed += OnLocChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the dialog when it opens so the Escape key reaches @onkeydown
        // without an explicit click on the panel first; only the rising edge
        // needs it.
        if (Open && !_wasOpen)
        {
            // FocusAsync throws when the element isn't attached yet; the overlay then opens
            // unfocused and Escape waits for a click inside it instead of failing the render.
            try { await _root.FocusAsync(); } catch { /* overlay not mounted yet */ }
        }
        // Updated after every render, so closing resets the edge and the next open focuses again.
        _wasOpen = Open;
    }

    /// <summary>
    /// The component never hides itself; the host must set Open to false in response.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();

    private Task OnKey(KeyboardEventArgs e)
        => e.Key == "Escape" ? Close() : Task.CompletedTask;

    /// <summary>
    /// Changed may fire off the renderer's sync context; InvokeAsync marshals the re-render so the
    /// iframe src picks up the new Lang.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unhooks from the injected LocService, which can outlive this component and would otherwise
    /// keep it alive and keep re-rendering it.
    /// </summary>
    public void Dispose() => Loc.Changed -= OnLocChanged;
}
