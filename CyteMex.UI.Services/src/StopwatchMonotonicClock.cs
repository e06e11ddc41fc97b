using System.Diagnostics;

namespace CyteMex.UI.Services;

/// <summary>Монотонное время на <see cref="Stopwatch"/>: отсчёт от создания экземпляра,
/// не зависит от перевода системных часов.</summary>
public sealed class StopwatchMonotonicClock : IMonotonicClock
{
    /// <summary>
    /// The origin is fixed at construction, so Now starts at zero.
    /// </summary>
    private readonly long _origin = Stopwatch.GetTimestamp();
    public TimeSpan Now => Stopwatch.GetElapsedTime(_origin);
}
