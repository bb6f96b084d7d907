using System.Text.RegularExpressions;

namespace Selravo.Core.Application.Utilities;

/// <summary>
/// Resolves a relative time such as <c>-1h</c>, <c>d+6h</c> or <c>now</c> against a given moment:
/// an optional clamp to the start of the current year, month, week (Sunday), day, hour or minute
/// (<c>y M w d h m</c>), then an optional signed count of years, months, days, hours, minutes or
/// seconds (<c>y M d h m s</c>). The result keeps the kind of the moment it was resolved against.
/// </summary>
public static partial class RelativeTimeParser
{
    [GeneratedRegex("^(?<clamp>[yMwdhm])?(?:(?<sign>[+-])?(?<count>\\d+)(?<unit>[yMdhms]))?$")]
    private static partial Regex Pattern();

    /// <summary>Null when the text is empty or not a relative time.</summary>
    public static DateTime? FromRelativeTime(string? relative, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(relative)) return null;
        relative = relative.Trim();
        if (relative.Equals("now", StringComparison.OrdinalIgnoreCase)) return now;

        var match = Pattern().Match(relative);
        if (!match.Success || match.Length == 0) return null;

        var time = match.Groups["clamp"].Success ? match.Groups["clamp"].Value[0] switch
        {
            'y' => new DateTime(now.Year, 1, 1, 0, 0, 0, now.Kind),
            'M' => new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind),
            'w' => now.Date.AddDays(-(int)now.DayOfWeek),
            'd' => now.Date,
            'h' => new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind),
            _ => new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, now.Kind),
        } : now;

        if (!match.Groups["count"].Success) return time;
        if (!int.TryParse(match.Groups["count"].Value, out var count)) return null;
        if (match.Groups["sign"].Value == "-") count = -count;
        try
        {
            return match.Groups["unit"].Value[0] switch
            {
                'y' => time.AddYears(count),
                'M' => time.AddMonths(count),
                'd' => time.AddDays(count),
                'h' => time.AddHours(count),
                'm' => time.AddMinutes(count),
                _ => time.AddSeconds(count),
            };
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
