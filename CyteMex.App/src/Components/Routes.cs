/*
 * Sets up routing for the app's Blazor views. The Router looks for routable components in the app
 * assembly and in the UI library assembly. A match is rendered with MainLayout as its default
 * layout, and focus then moves to the first h1. When no route matches, an alert message is shown
 * inside MainLayout.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using CyteMex.App.Components.Layout;
using CyteMex.UI.Components;

namespace CyteMex.App.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(MauiProgram).Assembly);
        // The assembly holding MmaStudyList is added so the Router also finds route attributes on
        // components defined in that library.
        builder.AddComponentParameter(2, "AdditionalAssemblies", new[] { typeof(MmaStudyList).Assembly });
        // Sequence numbers run on across the nested fragments and stay fixed for each call site,
        // which the renderer needs to diff frames between renders.
        builder.AddAttribute(3, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(4);
            found.AddComponentParameter(5, "RouteData", routeData);
            found.AddComponentParameter(6, "DefaultLayout", typeof(MainLayout));
            found.CloseComponent();
            found.OpenComponent<FocusOnNavigate>(7);
            found.AddComponentParameter(8, "RouteData", routeData);
            // After each navigation, focus moves to the first element that matches this selector,
            // which is the page's h1 heading.
            found.AddComponentParameter(9, "Selector", "h1");
            found.CloseComponent();
        }));
        builder.AddAttribute(10, "NotFound", (RenderFragment)(notFound =>
        {
            notFound.OpenComponent<LayoutView>(11);
            notFound.AddComponentParameter(12, "Layout", typeof(MainLayout));
            notFound.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(14, "<p role=\"alert\">Sorry, there's nothing at this address.</p>")));
            notFound.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
