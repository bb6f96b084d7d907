using System.Text.RegularExpressions;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Resolves a Cypher relative-time offset expression against an anchor timestamp.
/// </summary>
/// <remarks>
/// Grammar (one expression per call, whitespace not allowed):
/// <code>
///   expr  := 'now' | clamp? offset?
///   clamp := 'y' | 'M' | 'w' | 'd' | 'h' | 'm'    (truncate to start of unit)
///   offset:= [+-]? int unit
///   unit  := 'y' | 'M' | 'd' | 'h' | 'm' | 's'     (calendar-aware month/year)
/// </code>
/// Examples: <c>-1d</c>, <c>now</c>, <c>M-1y</c>, <c>d+14d</c>. The empty string and any
/// unrecognised input are invalid. Week clamps ('w') truncate to the preceding UTC Sunday.
/// </remarks>
public static class RelativeTimeParser
{
    /// <summary>
    /// No whitespace and no case folding, so 'M' (month) and 'm' (minute) stay distinct, and a
    /// clamp may appear with no offset.
    /// </summary>
    private static readonly Regex Pattern = new(
        "^(?<clamp>[yMwdhm])?(?:(?<sign>[+\\-])?(?<count>\\d+)(?<unit>[yMdhms]))?$",
        RegexOptions.Compiled);

    /// <summary>
    /// Apply <paramref name="offset"/> to <paramref name="anchorUtc"/> (UTC). Returns true and
    /// the resolved UTC instant on success; false on unparseable input.
    /// </summary>
    public static bool TryApply(DateTime anchorUtc, string offset, out DateTime result)
    {
        result = default;
        if (string.IsNullOrEmpty(offset)) return false;

        // "now" is case-insensitive and is the only form that ignores the regex.
        if (offset.Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            result = anchorUtc;
            return true;
        }

        var match = Pattern.Match(offset);
        if (!match.Success) return false;

        var clampGroup = match.Groups["clamp"];
        var countGroup = match.Groups["count"];

        // Need at least a clamp or an offset component.
        if (!clampGroup.Success && !countGroup.Success) return false;

        var current = anchorUtc;
        // The clamp is applied before the offset: "M-1y" on 2024-05-17 gives 2023-05-01.
        if (clampGroup.Success) current = Clamp(current, clampGroup.Value[0]);

        if (countGroup.Success)
        {
            // \d+ can exceed int range, for example "99999999999d"; that fails here instead of
            // overflowing.
            if (!int.TryParse(countGroup.Value, out var count)) return false;
            var sign = match.Groups["sign"];
            if (sign.Success && sign.Value == "-") count = -count;
            var unit = match.Groups["unit"].Value[0];
            if (!TryAddUnit(current, count, unit, out current)) return false;
        }

        result = DateTime.SpecifyKind(current, DateTimeKind.Utc);
        return true;
    }

    /// <summary>
    /// Throwing variant for callers that have already validated the expression at parse
    /// time and just want the resolved timestamp.
    /// </summary>
    public static DateTime Apply(DateTime anchorUtc, string offset)
    {
        if (!TryApply(anchorUtc, offset, out var result))
            throw new FormatException($"Invalid relative-time expression: '{offset}'.");
        return result;
    }

    private static DateTime Clamp(DateTime dt, char unit) => unit switch
    {
        'y' => new DateTime(dt.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        'M' => new DateTime(dt.Year, dt.Month, 1, 0, 0, 0, DateTimeKind.Utc),
        'w' => new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Utc)
                .AddDays(-(int)dt.DayOfWeek), // UTC Sunday start; caller may add days for Mon-start
        'd' => new DateTime(dt.Year, dt.Month, dt.Day, 0, 0, 0, DateTimeKind.Utc),
        'h' => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0, DateTimeKind.Utc),
        'm' => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, DateTimeKind.Utc),
        _ => dt,
    };

    private static bool TryAddUnit(DateTime dt, int count, char unit, out DateTime result)
    {
        try
        {
            // AddMonths and AddYears clamp the day: Jan 31 plus 1M gives Feb 28 or 29.
            result = unit switch
            {
                'y' => dt.AddYears(count),
                'M' => dt.AddMonths(count),
                'd' => dt.AddDays(count),
                'h' => dt.AddHours(count),
                'm' => dt.AddMinutes(count),
                's' => dt.AddSeconds(count),
                _ => dt,
            };
            return unit is 'y' or 'M' or 'd' or 'h' or 'm' or 's';
        }
        catch (ArgumentOutOfRangeException)
        {
            result = default;
            return false;
        }
    }
}
