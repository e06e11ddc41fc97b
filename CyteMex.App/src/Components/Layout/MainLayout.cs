/*
 * Lays out each page by placing an app shell inside the AuthGate component's child content. The
 * shell holds the navigation bar, a toast host and a main region with the page body. A Blazor
 * error banner sits after the gate.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using CyteMex.UI.Components;

namespace CyteMex.App.Components.Layout;

public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<AuthGate>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(shell =>
        {
            shell.OpenElement(2, "div");
            shell.AddAttribute(3, "class", "app-shell");
            shell.OpenComponent<AppNav>(4);
            shell.CloseComponent();
            shell.OpenComponent<ToastHost>(5);
            shell.CloseComponent();
            shell.OpenElement(6, "main");
            shell.AddAttribute(7, "class", "app-main");
            // Body is the page content that the layout system passes in, so it is placed inside
            // the main element.
            shell.AddContent(8, Body);
            shell.CloseElement();
            shell.CloseElement();
        }));
        builder.CloseComponent();
        // Added after AuthGate closes, so it stays outside the gate's content; Blazor's script
        // reveals the blazor-error-ui element on an unhandled error.
        builder.AddMarkupContent(9,
            "<div id=\"blazor-error-ui\" data-nosnippet>\r\n    An unhandled error has occurred.\r\n    <a href=\".\" class=\"reload\">Reload</a>\r\n    <span class=\"dismiss\">&#10005;</span></div>");
    }
}
