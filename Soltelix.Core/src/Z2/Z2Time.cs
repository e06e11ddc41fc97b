/*
 * Converts between seconds and Hm units, at 0.6 seconds per Hm, and formats a duration held in
 * seconds in a chosen unit; unknown units throw.
 */
using System.Globalization;

namespace Soltelix.Core.Z2;

/// <summary>Z2 time constants and conversions.</summary>
public static class Z2Time
{
    /// <summary>1 Hm = 0.6 seconds.</summary>
    private const double SecondsPerHm = 0.6;

    /// <summary>
    /// 50 Hm equal 30 seconds, and HmFromSeconds reverses this.
    /// </summary>
    public static double SecondsFromHm(double hm) => hm * SecondsPerHm;
    /// <summary>
    /// Format rounds Hm and seconds with Math.Round, which rounds halves to even, so 2.5 shows as
    /// "2".
    /// </summary>
    public static double HmFromSeconds(double seconds) => seconds / SecondsPerHm;

    /// <summary>Hm/Sec are rounded to whole numbers; Min/Hour use two decimals.</summary>
    public static string Format(double seconds, Z2TimeUnit unit) => unit switch
    {
        Z2TimeUnit.Hm => Math.Round(HmFromSeconds(seconds)).ToString("0", CultureInfo.InvariantCulture),
        Z2TimeUnit.Seconds => Math.Round(seconds).ToString("0", CultureInfo.InvariantCulture),
        Z2TimeUnit.Minutes => (seconds / 60.0).ToString("0.00", CultureInfo.InvariantCulture),
        Z2TimeUnit.Hours => (seconds / 3600.0).ToString("0.00", CultureInfo.InvariantCulture),
        _ => throw new ArgumentOutOfRangeException(nameof(unit)),
    };
}
