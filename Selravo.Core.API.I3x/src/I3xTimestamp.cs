using System;
using System.Globalization;

namespace Selravo.Core.API.I3x
{
    /// <summary>
    /// RFC 3339 formatting for i3X wire timestamps: fixed-microsecond UTC with an explicit Z
    /// suffix. Always normalise to UTC before the 'Z' literal is attached.
    /// </summary>
    public static class I3xTimestamp
    {
        /// <summary>
        /// Six fractional digits fix the width, so 1.5 seconds formats as 01.500000 and ticks below
        /// a microsecond are cut off.
        /// </summary>
        private const string Pattern = "yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'";

        /// <summary>
        /// Unspecified Kind is treated as already UTC and gets the Z without any conversion; only
        /// Local is shifted.
        /// </summary>
        public static string Format(DateTime timestamp) =>
            (timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : timestamp)
            .ToString(Pattern, CultureInfo.InvariantCulture);

        public static string Format(DateTimeOffset timestamp) =>
            timestamp.UtcDateTime.ToString(Pattern, CultureInfo.InvariantCulture);

        public static string Now() => Format(DateTimeOffset.UtcNow);
    }
}
