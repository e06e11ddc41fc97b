// Stands in for CommunityToolkit.Maui.Core.CameraInfo and CameraPosition.
namespace CommunityToolkit.Maui.Core;

public enum CameraPosition
{
    Front
}

public sealed class CameraInfo(CameraPosition position)
{
    public CameraPosition Position { get; } = position;
}
