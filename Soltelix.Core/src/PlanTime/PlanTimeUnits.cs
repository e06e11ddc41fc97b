/*
 * Converts times between seconds and the Z2 time units, formats them for display and gives each
 * unit's short label. Conversion to and from HM goes through Z2Time, and any unlisted enum value
 * throws ArgumentOutOfRangeException.
 */
using System.Globalization;
using Soltelix.Core.Z2;

namespace Soltelix.Core.PlanTime;

public static class PlanTimeUnits
{
    public static double ToUnit(double seconds, Z2TimeUnit unit) => unit switch
    {
        Z2TimeUnit.Hm => Z2Time.HmFromSeconds(seconds),
        Z2TimeUnit.Seconds => seconds,
        Z2TimeUnit.Minutes => seconds / 60d,
        Z2TimeUnit.Hours => seconds / 3600d,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    public static double FromUnit(double value, Z2TimeUnit unit) => unit switch
    {
        Z2TimeUnit.Hm => Z2Time.SecondsFromHm(value),
        Z2TimeUnit.Seconds => value,
        Z2TimeUnit.Minutes => value * 60d,
        Z2TimeUnit.Hours => value * 3600d,
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    /// <summary>
    /// Rounds to at most two decimals in the invariant culture. For example, 90 s in minutes gives
    /// "1.5" and 100 s gives "1.67".
    /// </summary>
    public static string Format(double seconds, Z2TimeUnit unit) =>
        ToUnit(seconds, unit).ToString("0.##", CultureInfo.InvariantCulture);

    public static string Short(Z2TimeUnit unit) => unit switch
    {
        Z2TimeUnit.Hm => "HM",
        Z2TimeUnit.Seconds => "s",
        Z2TimeUnit.Minutes => "min",
        Z2TimeUnit.Hours => "h",
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };
}
