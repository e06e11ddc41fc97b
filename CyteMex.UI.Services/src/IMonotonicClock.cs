namespace CyteMex.UI.Services;

/// MMA stopwatch source, kept behind an interface so tests can inject a
/// clock.
public interface IMonotonicClock
{
    /// <summary>
    /// A TimeSpan, not a DateTime: use the difference between two reads, not the absolute value.
    /// </summary>
    TimeSpan Now { get; }
}
