// Stands in for the DevExpress Blazor components that this program uses: tabs whose pages all stay rendered.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace DevExpress.Blazor;

/// <summary>A tab strip over its pages; every page stays in the page, the inactive ones hidden.</summary>
public class DxTabs : ComponentBase
{
    /// <summary>
    /// RenderMode is never read here, so every page is always rendered and inactive ones are
    /// hidden. That matches DevExpress only for AllTabs, the one mode this enum offers;
    /// DevExpress's default mode renders just the active page.
    /// </summary>
    [Parameter] public TabsRenderMode RenderMode { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public int ActiveTabIndex { get; set; }
    [Parameter] public EventCallback<int> ActiveTabIndexChanged { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal readonly List<DxTabPage> Pages = new();
    internal TabStrip? Strip;

    internal async Task SelectAsync(int index)
    {
        ActiveTabIndex = index;
        await ActiveTabIndexChanged.InvokeAsync(index);
        Pages.ForEach(p => p.Refresh());
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ("tabs " + CssClass).Trim());
        // The strip is a child that the pages refresh whenever they register or change, so it lists all of them.
        builder.OpenComponent<TabStrip>(2);
        builder.AddComponentParameter(3, "Tabs", this);
        builder.CloseComponent();
        builder.OpenComponent<CascadingValue<DxTabs>>(4);
        builder.AddComponentParameter(5, "Value", this);
        builder.AddComponentParameter(6, "IsFixed", true);
        builder.AddComponentParameter(7, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

internal sealed class TabStrip : ComponentBase
{
    [Parameter] public DxTabs Tabs { get; set; } = default!;

    protected override void OnInitialized() => Tabs.Strip = this;

    internal void Refresh() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tab-strip");
        builder.AddAttribute(2, "role", "tablist");
        for (int i = 0; i < Tabs.Pages.Count; i++)
        {
            var index = i;
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "type", "button");
            builder.AddAttribute(5, "role", "tab");
            builder.AddAttribute(6, "class", index == Tabs.ActiveTabIndex ? "tab active" : "tab");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tabs.SelectAsync(index)));
            builder.AddContent(8, Tabs.Pages[i].Text);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}

public class DxTabPage : ComponentBase, IDisposable
{
    [CascadingParameter] private DxTabs? Tabs { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized() => Tabs?.Pages.Add(this);

    protected override void OnParametersSet() => Tabs?.Strip?.Refresh();

    public void Dispose()
    {
        Tabs?.Pages.Remove(this);
        Tabs?.Strip?.Refresh();
    }

    internal void Refresh() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var active = Tabs == null || Tabs.Pages.IndexOf(this) == Tabs.ActiveTabIndex;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", active ? "tab-page active" : "tab-page");
        builder.AddAttribute(2, "role", "tabpanel");
        builder.AddAttribute(3, "hidden", !active);
        builder.AddContent(4, ChildContent);
        builder.CloseElement();
    }
}
