/*
 * Four time units; Hm has value zero, so it is the default when none is set.
 */
namespace Soltelix.Core.Z2;

public enum Z2TimeUnit
{
    /// <summary>Часы:минуты.</summary>
    Hm,
    Seconds,
    Minutes,
    Hours,
}
