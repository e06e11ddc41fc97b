// Stands in for the DevExpress Blazor components that this program uses: button, drop-down, wait indicator, form layout and splitter.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevExpress.Blazor;

public class DxButton : ComponentBase
{
    [Parameter] public string? Text { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> Click { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public bool Enabled { get; set; } = true;
    /// <summary>
    /// Taken but ignored in this stub, so every button looks alike; in DevExpress it picks the
    /// button's colour scheme.
    /// </summary>
    [Parameter] public ButtonRenderStyle RenderStyle { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", CssClass);
        builder.AddAttribute(3, "disabled", !Enabled);
        builder.AddAttribute(4, "onclick", Click);
        builder.AddContent(5, Text);
        builder.CloseElement();
    }
}

public interface IPopupElementInfo { }

/// <summary>
/// A panel shown while <see cref="IsOpen"/>. With <see cref="CloseOnOutsideClick"/> a backdrop under it takes any
/// click elsewhere, closes the panel and reports that through <see cref="IsOpenChanged"/>. The stylesheet places
/// the panel (by <see cref="CssClass"/>) next to <see cref="PositionTarget"/>.
/// </summary>
public class DxDropDown : ComponentBase, IPopupElementInfo
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
    [Parameter] public bool CloseOnOutsideClick { get; set; }
    [Parameter] public string? PositionTarget { get; set; }
    /// <summary>
    /// Ignored here, where placement rests only on the stylesheet; the DevExpress drop-down works
    /// out its own position against the target.
    /// </summary>
    [Parameter] public DropDownPositionMode PositionMode { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public RenderFragment<IPopupElementInfo>? BodyContentTemplate { get; set; }

    private async Task CloseAsync()
    {
        IsOpen = false;
        await IsOpenChanged.InvokeAsync(false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsOpen)
            return;
        if (CloseOnOutsideClick)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "dropdown-backdrop");
            builder.AddAttribute(2, "style", "position:fixed;inset:0;z-index:1000");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.CloseElement();
        }
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", ("dropdown " + CssClass).Trim());
        builder.AddAttribute(6, "style", "position:absolute;z-index:1001");
        builder.AddAttribute(7, "data-position-target", PositionTarget);
        if (BodyContentTemplate != null)
            builder.AddContent(8, BodyContentTemplate(this));
        builder.CloseElement();
    }
}

public class DxWaitIndicator : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public WaitIndicatorAnimationType AnimationType { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public RenderFragment? Template { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
            return;
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", $"wait-indicator wait-{AnimationType.ToString().ToLowerInvariant()} {CssClass}".Trim());
        builder.AddAttribute(2, "role", "status");
        builder.AddContent(3, Template);
        builder.CloseElement();
    }
}

public class DxFormLayout : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-layout");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}

public class DxFormLayoutItem : ComponentBase
{
    [Parameter] public string? Caption { get; set; }
    [Parameter] public int ColSpanMd { get; set; } = 12;
    [Parameter] public RenderFragment<object>? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"form-layout-item col-md-{ColSpanMd}");
        builder.OpenElement(2, "label");
        builder.AddContent(3, Caption);
        builder.CloseElement();
        if (ChildContent != null)
            builder.AddContent(4, ChildContent(this));
        builder.CloseElement();
    }
}

public class DxSplitter : ComponentBase
{
    [Parameter] public Orientation Orientation { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public RenderFragment? Panes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"splitter splitter-{Orientation.ToString().ToLowerInvariant()} {CssClass}".Trim());
        builder.AddAttribute(2, "style", Width == null ? null : "width:" + Width);
        builder.AddContent(3, Panes);
        builder.CloseElement();
    }
}

public class DxSplitterPane : ComponentBase
{
    [Parameter] public string? MinSize { get; set; }
    /// <summary>
    /// Ignored in this stub, and the panes have no drag handles either; the DevExpress splitter
    /// lets the user resize panes and, with this set, collapse them.
    /// </summary>
    [Parameter] public bool AllowCollapse { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "splitter-pane");
        builder.AddAttribute(2, "style", MinSize == null ? null : "min-width:" + MinSize);
        builder.AddContent(3, ChildContent);
        builder.CloseElement();
    }
}
