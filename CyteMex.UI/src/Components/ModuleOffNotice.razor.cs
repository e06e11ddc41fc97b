using Microsoft.AspNetCore.Components;
using CyteMex.UI.Services;

namespace CyteMex.UI.Components;

/// Shown when a shared route (e.g. /) is served with no module on — a
/// plainly worded notice rather than the rail offering clicks that lead
/// nowhere.
public class ModuleOffNotice : ComponentBase
{
    [Inject] private LocService Loc { get; set; } = null!;
    [Parameter] public string Module { get; set; } = "";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "mma-container module-off");
        __builder.AddAttribute(2, "role", "status");
        __builder.OpenElement(3, "h1");
        __builder.AddAttribute(4, "class", "mma-list-title");
        // An empty Module means no module is on at all, so the generic "none" wording is used; a
        // named module gets the "off" wording.
        __builder.AddContent(5, string.IsNullOrEmpty(Module) ? Loc["modules.noneTitle"] : Loc["modules.offTitle"]);
        __builder.CloseElement();
        // Keeps the whitespace between the heading and paragraph so inline spacing matches the
        // markup.
        __builder.AddMarkupContent(6, "\r\n    ");
        __builder.OpenElement(7, "p");
        __builder.AddAttribute(8, "class", "mma-list-subtitle");
        // The module name fills the localized body template; the "none" body takes no argument.
        __builder.AddContent(9, string.IsNullOrEmpty(Module) ? Loc["modules.noneBody"] : Loc.F("modules.offBody", new object[] { Module }));
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
