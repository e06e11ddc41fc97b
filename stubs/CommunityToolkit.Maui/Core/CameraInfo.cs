// Stands in for CommunityToolkit.Maui.Core.CameraInfo and CameraPosition.
namespace CommunityToolkit.Maui.Core;

public enum CameraPosition
{
    Unknown,
    Rear,
    Front
}

public sealed class CameraInfo(string name, string deviceId, CameraPosition position)
{
    public string Name { get; } = name;
    public string DeviceId { get; } = deviceId;
    public CameraPosition Position { get; } = position;
}
