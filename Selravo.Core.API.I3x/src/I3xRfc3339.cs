using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Selravo.Core.API.I3x
{
    /// <summary>
    /// RFC 3339 timestamp parsing for i3X: only a 'T' date/time separator, a 4-digit year with
    /// 2-digit fields, and a <c>Z</c> or numeric offset zone are accepted; component values out
    /// of range (seconds 60-99, month 13) are rejected.
    /// </summary>
    public static class I3xRfc3339
    {
        // Date-only, lowercase-t or other loose forms still parse with DateTimeOffset.TryParse,
        // so require the shape explicitly; the field ranges are then checked by the parse.
        private static readonly Regex Shape = new(
            @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:\d{2})$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static bool TryParse(string? s, out DateTime utc)
        {
            // On any rejection utc stays default, so callers must check the return value rather
            // than the output.
            utc = default;
            // The shape check runs first, so forms that DateTimeOffset.TryParse would accept, such
            // as date-only or a lowercase t, fail here before parsing.
            if (string.IsNullOrWhiteSpace(s) || !Shape.IsMatch(s) ||
                !DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var value)) return false;
            // A +02:00 input of 12:00 becomes 10:00 UTC; the offset is folded in and not kept.
            utc = value.UtcDateTime;
            return true;
        }

        public static bool IsValid(string? s) => TryParse(s, out _);
    }
}
