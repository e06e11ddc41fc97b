using Soltelix.Core.PlanTime;

namespace CyteMex.UI.PlanTime;

public sealed record PlanTimeTakeOverColumn(Guid Key, string Name, Guid StudyParameterId);

/// <summary>
/// A device procedure that could be taken over, with its values keyed by column.
/// </summary>
public sealed class PlanTimeTakeOverCandidate
{
    public PlanTimeTakeOverCandidate(PlanTimeTakeOverPoint point, Dictionary<Guid, double> values)
    {
        Point = point;
        // This holds the caller's dictionary itself, so a change made through either reference
        // shows in both.
        Values = values;
        // Own always starts empty.
        Own = new HashSet<Guid>();
    }

    public PlanTimeTakeOverPoint Point { get; }
    public Dictionary<Guid, double> Values { get; }
    public HashSet<Guid> Own { get; }
}
