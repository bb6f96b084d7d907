using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Selravo.Atlas.Infrastructure.Persistence.Patterns;

/// <summary>
/// Parses pattern data strings into individual values based on their format.
///
/// Supported formats:
///   String multipliers:  "ClassName*N"      → ["ClassName", "ClassName", ...]
///   Number multipliers:  "-1.28/128*128"    → ["-1.28/128" × 128]
///   Number ranges:       "0-10", "0-5/2.5"  → ["0", "1", ...] or ["0", "2.5", "5"]
///   CSV strings:         "ValueA, ValueB"    → ["ValueA", "ValueB"]
///   Single values:        "ClassName"         → ["ClassName"]
///   Null/empty:           null or ""          → [null/empty unchanged]
///
/// Range format: start-stop/step where step is optional (defaults to 1).
/// Leading zeros are preserved: "00-10" produces "00", "01", etc.
/// </summary>
public static partial class DataParser
{
    /// <summary>Parse data string into individual values.</summary>
    public static List<string> Parse(string data)
    {
        // Null, empty and whitespace-only input returns a one-item list holding the input
        // unchanged, so callers always get at least one element.
        if (string.IsNullOrWhiteSpace(data))
            return [data];

        var trimmed = data.Trim();

        // Check for string multiplier: "ClassName*N"
        if (StringMultiplierRegex().IsMatch(trimmed))
            return ParseStringMultipliers(trimmed);

        // Check for number multiplier: "value*N"
        if (NumberMultiplierRegex().IsMatch(trimmed))
            return ParseNumberMultipliers(trimmed);

        // Check for number range: "0-10" or "0-5/2.5"
        if (NumberRangeRegex().IsMatch(trimmed))
            return ParseNumberRanges(trimmed);

        // Check for pure numeric CSV (no letters): "0.5, 1.5, 2.5"
        if (NumericCsvRegex().IsMatch(trimmed))
            return trimmed.Split(',').Select(v => v.Trim()).ToList();

        // CSV string: "ValueA, ValueB, ValueC"
        if (trimmed.Contains(','))
            return trimmed.Split(',').Select(v => v.Trim()).ToList();

        // Single value
        return [trimmed];
    }

    /// <summary>Check if data contains multiple values when parsed.</summary>
    public static bool IsMultiValue(string data)
    {
        // This expands the input fully, so a large multiplier or a long range builds the whole
        // list just to count it.
        var parsed = Parse(data);
        return parsed.Count > 1;
    }

    private static List<string> ParseStringMultipliers(string data)
    {
        var result = new List<string>();
        var items = data.Split(',').Select(s => s.Trim());

        foreach (var item in items)
        {
            // LastIndexOf is used so the count is always the text after the final star; the regex
            // has already guaranteed that star and that count.
            var starIndex = item.LastIndexOf('*');
            var value = item[..starIndex];
            // A count of zero adds nothing for that item, and a count larger than int overflows in
            // int.Parse and throws.
            var count = int.Parse(item[(starIndex + 1)..], CultureInfo.InvariantCulture);
            for (var i = 0; i < count; i++)
                result.Add(value);
        }

        return result;
    }

    private static List<string> ParseNumberMultipliers(string data)
    {
        var result = new List<string>();
        var items = data.Split(',').Select(s => s.Trim());

        foreach (var item in items)
        {
            var starIndex = item.LastIndexOf('*');
            var value = item[..starIndex];
            var count = int.Parse(item[(starIndex + 1)..], CultureInfo.InvariantCulture);
            for (var i = 0; i < count; i++)
                result.Add(value);
        }

        return result;
    }

    private static List<string> ParseNumberRanges(string data)
    {
        var result = new List<string>();
        var items = data.Split(',').Select(s => s.Trim());

        foreach (var item in items)
        {
            // Split on "/" to separate range from step
            var slashIndex = item.IndexOf('/');
            string rangePart;
            var step = 1.0m;

            if (slashIndex >= 0)
            {
                rangePart = item[..slashIndex];
                // The regex allows a negative step; a step with no digits or a non-numeric step
                // makes decimal.Parse throw.
                step = decimal.Parse(item[(slashIndex + 1)..], CultureInfo.InvariantCulture);
            }
            else
            {
                rangePart = item;
            }

            // Find the range separator "-" that isn't part of a negative number.
            // Pattern: START-STOP where START and STOP are numbers.
            // We search for "-" after the first character.
            var dashIndex = FindRangeDash(rangePart);
            if (dashIndex < 0)
            {
                // The range regex matched the whole string first, so items get here only in
                // unusual cases; they are passed through unchanged instead of being dropped.
                result.Add(item); // No range dash found — pass through as-is
                continue;
            }

            var startStr = rangePart[..dashIndex];
            var stopStr = rangePart[(dashIndex + 1)..];

            var start = decimal.Parse(startStr, CultureInfo.InvariantCulture);
            var stop = decimal.Parse(stopStr, CultureInfo.InvariantCulture);

            // Detect leading-zero preservation
            var leadingZeroFormat = DetectLeadingZeroFormat(startStr);

            // A zero or negative step yields nothing, and so does a start greater than stop.
            // Decimal stepping keeps "0-1/0.1" exact, giving 0, 0.1 through 1 with no drift.
            for (var val = start; step > 0 && val <= stop; val += step)
            {
                // Whole values are cast to long before formatting, so a stepped value such as 1.0
                // prints as "1".
                if (leadingZeroFormat is not null
                    && val == Math.Truncate(val))
                {
                    // Reformat with leading zeros preserved
                    result.Add(((long)val).ToString(leadingZeroFormat, CultureInfo.InvariantCulture));
                }
                else if (val == Math.Truncate(val) && leadingZeroFormat is null)
                {
                    // Whole number without leading-zero context
                    result.Add(((long)val).ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    result.Add(val.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Find the index of the range separator "-".
    /// The "-" must not be at position 0.
    /// </summary>
    private static int FindRangeDash(string range)
    {
        // Starting at index 1 skips the sign of a negative start, so "-5-3" splits after "-5". A
        // negative stop such as "-5--3" splits at the first dash and parses "-3".
        for (var i = 1; i < range.Length; i++)
        {
            if (range[i] == '-' && i > 0)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Detect if the start string has leading zeros and determine the padding format.
    /// Returns null if no leading zeros, otherwise a zero-padding format string like "00".
    /// </summary>
    private static string? DetectLeadingZeroFormat(string numberStr)
    {
        // A string with a dot such as "0.5" is never padded, and a single "0" has nothing to pad.
        if (numberStr.Length > 1 && numberStr[0] == '0' && !numberStr.Contains('.'))
        {
            // Leading zero: pad to the total digit count
            return new string('0', numberStr.Length);
        }
        return null;
    }

    [GeneratedRegex(@"^([a-zA-Z][a-zA-Z0-9]*\*\d+)(,\s*[a-zA-Z][a-zA-Z0-9]*\*\d+)*$")]
    private static partial Regex StringMultiplierRegex();

    [GeneratedRegex(@"^(-?\d+(\.\d+)?(/\d+(\.\d+)?)?\*\d+)(,\s*-?\d+(\.\d+)?(/\d+(\.\d+)?)?\*\d+)*$")]
    private static partial Regex NumberMultiplierRegex();

    [GeneratedRegex(@"^((-?\d+(\.\d+)?)-(-?\d+(\.\d+)?)(/(-?\d+(\.\d+)?))?)(,\s*((-?\d+(\.\d+)?)-(-?\d+(\.\d+)?)(/(-?\d+(\.\d+)?))?))*$")]
    private static partial Regex NumberRangeRegex();

    [GeneratedRegex(@"^-?\d+(\.\d+)?(,\s*-?\d+(\.\d+)?)*$")]
    private static partial Regex NumericCsvRegex();
}
