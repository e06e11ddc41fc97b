// Stands in for Microsoft.AspNetCore.Components.WebView.Maui.RootComponent: one component the web view renders into a selector.
using System.Collections.ObjectModel;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}

public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}
