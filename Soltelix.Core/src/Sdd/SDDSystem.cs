/*
 * Holds one observed system's settings and its two event lists. SddStatistics reads only Events
 * and takes durations from consecutive timestamps, so events in DeletedEvents never count toward
 * any total.
 */
namespace Soltelix.Core.Sdd;

/// <summary>
/// An observed SDD system: its settings and its recorded events.
/// </summary>
public sealed class SddSystem
{
    public System.Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    public bool LocalActivities { get; set; }

    public System.Nullable<SddSystemKind> Kind { get; set; }

    public System.Collections.Generic.List<SddEvent> Events { get; set; } =
        new System.Collections.Generic.List<SddEvent>();

    public System.Collections.Generic.List<SddEvent> DeletedEvents { get; set; } =
        new System.Collections.Generic.List<SddEvent>();
}
