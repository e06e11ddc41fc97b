// Stands in for the DevExpress Blazor components that this program uses: namespaces that files import.
namespace DevExpress.Blazor.Grid
{
    internal static class NamespaceMarker { }
}

namespace DevExpress.Data
{
    internal static class NamespaceMarker { }
}
