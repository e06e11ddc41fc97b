/*
 * Renders download links for installable app builds, only when an InstallLinks service is
 * registered and reports at least one link. OnInitialized reads the list once and subscribes to
 * LocService.Changed, so the localized title and per-platform labels re-render when the language
 * changes. Dispose removes that subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

public class AppInstallLinks : ComponentBase, IDisposable
{
    [Inject] private LocService Loc { get; set; } = default!;
    [Inject] private IServiceProvider Services { get; set; } = default!;

    private IReadOnlyList<InstallLink> _links = Array.Empty<InstallLink>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With an empty list nothing is emitted at all, so hosts without the service get no
        // wrapper markup.
        if (_links.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-install");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "auth-install-title");
        builder.AddContent(4, Loc["install.title"]);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\r\n        ");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "auth-install-links");
        foreach (var link in _links)
        {
            builder.OpenElement(8, "a");
            builder.AddAttribute(9, "class", "auth-install-link");
            builder.AddAttribute(10, "href", link.Href);
            // The valueless download attribute asks the browser to save the target rather than
            // navigate to it.
            builder.AddAttribute(11, "download");
            // Each label key is "install." followed by link.Platform, so every platform needs its
            // own localization entry.
            builder.AddContent(12, Loc["install." + link.Platform]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Loc.Changed += OnLocChanged;
        // Servis opcijski — render je pod strežnikom enak in brez registracije.
        _links = Services.GetService(typeof(InstallLinks)) is InstallLinks links
            ? links.Available() : Array.Empty<InstallLink>();
    }

    /// <summary>
    /// InvokeAsync moves StateHasChanged onto the component's dispatcher, so the event can be
    /// raised from any thread.
    /// </summary>
    private void OnLocChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => Loc.Changed -= OnLocChanged;
}
