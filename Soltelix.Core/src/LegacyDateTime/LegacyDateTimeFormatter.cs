using System.Globalization;

namespace Soltelix.Core.LegacyDateTime;

/// <summary>Durations in the h:mm:ss form of the older reports.</summary>
public static class LegacyDateTimeFormatter
{
    /// <summary>
    /// Rounded to whole seconds; the hours are not wrapped at a day. Example: 3725.4 gives
    /// "1:02:05" and -65 gives "-0:01:05".
    /// </summary>
    public static string FormatDurationHms(double seconds)
    {
        var total = (long)Math.Round(Math.Abs(seconds), MidpointRounding.AwayFromZero);
        return string.Create(CultureInfo.InvariantCulture,
            $"{(seconds < 0 && total > 0 ? "-" : "")}{total / 3600}:{total / 60 % 60:00}:{total % 60:00}");
    }
}
