/*
 * Two media kinds; Photo has value zero, so it is the enum's default.
 */
namespace Soltelix.Core.Media;

public enum MediaKind
{
    /// <summary>Фотография.</summary>
    Photo,
    /// <summary>Видеоролик.</summary>
    Video,
}
