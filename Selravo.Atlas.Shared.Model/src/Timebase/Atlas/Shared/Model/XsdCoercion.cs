using System.Globalization;

namespace Selravo.Atlas.Shared.Model;

/// <summary>
/// Bidirectional type coercion between XSD wire types, storage column representations,
/// and public C# types.
///
/// Three representations:
///   Wire:   the XSD type URI (e.g., "http://www.w3.org/2001/XMLSchema#dateTime")
///   Column: the value in column storage (e.g., long ticks for xsd:dateTime)
///   Public: the C# type callers see (e.g., DateTime for xsd:dateTime)
/// </summary>
public static class XsdCoercion
{
    /// <summary>
    /// A DateTime tick is 100 ns, so one second is 10,000,000 ticks and one millisecond is 10,000.
    /// </summary>
    private const long TicksPerSecond = 10000000L;
    private const long TicksPerMillisecond = 10000L;

    // ========================================================================
    // PUBLIC API: Column ↔ Public
    // ========================================================================

    /// <summary>
    /// Converts a raw value to the column representation for the given XSD type.
    /// </summary>
    public static object? ToColumn(object? raw, string? typeUri)
    {
        if (raw == null) return null;
        // A null type URI skips every check below, including the whitespace-to-null rule.
        if (typeUri == null) return raw;  // no coercion — store as-is

        // Empty/whitespace string content for any known non-string XSD type = no value.
        if (raw is string s && string.IsNullOrWhiteSpace(s) && typeUri != XsdTypes.String
            && XsdTypes.IsKnownXsdPrimitive(typeUri))
            return null;

        // Parse failures throw FormatException and out-of-range values throw OverflowException.
        // xsd:integer is held in 32 bits, so "3000000000" throws.
        return typeUri switch
        {
            XsdTypes.String    => ToString(raw),
            XsdTypes.Double    => ToDouble(raw),
            XsdTypes.Float     => ToSingle(raw),
            XsdTypes.Integer   => ToInt32(raw),
            XsdTypes.Int       => ToInt32(raw),
            XsdTypes.Long      => ToInt64(raw),
            XsdTypes.Boolean   => ToBoolean(raw),
            XsdTypes.DateTime  => ToUtcTicks(raw), // store as long ticks
            _ => raw // unknown type — store as-is
        };
    }

    /// <summary>
    /// Converts a stored column value back to a typed public value. The key special
    /// case: xsd:dateTime is STORED as int64 ticks but exposed as System.DateTime.
    /// </summary>
    public static object? FromColumn(object? stored, string? typeUri)
    {
        if (stored == null) return null;

        // Only a boxed long is turned into a DateTime; any other stored type, including int, is
        // returned unchanged.
        if (typeUri == XsdTypes.DateTime && stored is long ticks)
            return new System.DateTime(ticks, System.DateTimeKind.Utc);

        // All other wires use their natural stored representation (float is float, etc.)
        return stored;
    }

    /// <summary>
    /// Converts a raw value to the public representation for the given XSD type.
    /// </summary>
    public static object? ToPublic(object? raw, string? typeUri)
    {
        // Throws whatever ToColumn throws. Example: a Local DateTime comes back as the same
        // instant with Kind Utc.
        if (raw == null) return null;
        if (typeUri == null) return raw;             // no coercion possible
        if (!XsdTypes.IsKnownXsdPrimitive(typeUri))  // unknown URI — no coercion, store as-is
            return raw;
        // Round-trip through the column to normalize the value (e.g., int → long for xsd:dateTime)
        return FromColumn(ToColumn(raw, typeUri), typeUri);
    }

    // ========================================================================
    // PUBLIC API: Typed accessor helpers
    // ========================================================================

    /// <summary>
    /// Converts a public value (or the raw column value, which is already the canonical UTC ticks
    /// representation of xsd:dateTime) to a UTC System.DateTime.
    /// </summary>
    public static System.DateTime ToDateTime(object? raw)
    {
        // Null and whitespace strings both yield default (ticks 0), so callers cannot tell a
        // missing value from tick 0.
        if (raw == null) return default;
        var ticks = (long?)ToColumn(raw, XsdTypes.DateTime);
        if (ticks == null) return default;
        return new System.DateTime(ticks.Value, System.DateTimeKind.Utc);
    }

    /// <summary>
    /// Converts an xsd:boolean value to a nullable C# bool. Returns null for null input
    /// or for a value that is neither a bool nor a parsable boolean string.
    /// </summary>
    public static bool? ToBooleanOrNull(object? raw)
    {
        if (raw == null) return null;
        if (raw is bool b) return b;
        // bool.TryParse ignores case and surrounding whitespace but rejects "1" and "0".
        if (raw is string s && bool.TryParse(s, out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// Converts a stored xsd:dateTime column value (int64 ticks), a DateTime, a DateTimeOffset
    /// or a date-time string to nullable UTC ticks.
    /// </summary>
    public static long? TicksFrom(object? raw)
    {
        if (raw == null) return null;
        // Unlike ToUtcTicks this never throws: an int or an unparsable string gives null.
        return raw switch
        {
            long ticks => ticks,
            System.DateTime dt => ToTicks(dt),
            System.DateTimeOffset dto => dto.UtcTicks,
            string s => TryParseDateTime(s, out var t) ? t : null,
            _ => null,
        };
    }

    /// <summary>xsd:dateTime value → unix seconds (truncated).</summary>
    public static long? UnixSecondsFrom(object? raw)
    {
        var ticks = TicksFrom(raw);
        // Integer division truncates toward zero, so -15,000,000 ticks before the epoch (-1.5 s)
        // gives -1, not -2.
        return ticks == null ? null : (ticks.Value - UnixEpochTicks) / TicksPerSecond;
    }

    /// <summary>xsd:dateTime value → unix milliseconds (truncated).</summary>
    public static long? UnixMillisFrom(object? raw)
    {
        var ticks = TicksFrom(raw);
        return ticks == null ? null : (ticks.Value - UnixEpochTicks) / TicksPerMillisecond;
    }

    /// <summary>
    /// UTC ticks raw (long or int) to System.DateTime in UTC.
    /// </summary>
    public static System.DateTime? FromTicks(object? raw)
    {
        // A negative tick count makes the DateTime constructor throw ArgumentOutOfRangeException.
        if (raw == null) return null;
        return raw switch
        {
            long t => new System.DateTime(t, System.DateTimeKind.Utc),
            int t => new System.DateTime(t, System.DateTimeKind.Utc),
            _ => null,
        };
    }

    /// <summary>
    /// Unix seconds raw (long, int or string) to System.DateTime in UTC.
    /// </summary>
    public static System.DateTime? FromUnixSeconds(object? raw)
    {
        if (raw == null) return null;
        // Example: 86400 gives the epoch plus 864,000,000,000 ticks, exactly one day later.
        if (TryAsInt64(raw, out var seconds))
            return new System.DateTime(UnixEpochTicks + seconds * TicksPerSecond, System.DateTimeKind.Utc);
        return null;
    }

    /// <summary>Unix milliseconds raw (long, int or string) to System.DateTime in UTC.</summary>
    public static System.DateTime? FromUnixMillis(object? raw)
    {
        if (raw == null) return null;
        if (TryAsInt64(raw, out var millis))
            return new System.DateTime(UnixEpochTicks + millis * TicksPerMillisecond, System.DateTimeKind.Utc);
        return null;
    }

    // --- Core conversions ---

    private static bool TryParseDateTime(string s, out long ticks)
    {
        // AssumeUniversal reads a string without an offset as UTC; AdjustToUniversal shifts one
        // with an offset, so "+02:00" yields ticks two hours earlier.
        if (System.DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
        {
            ticks = dt.Ticks;
            return true;
        }
        // The out value is meaningless on failure; callers must check the return value.
        ticks = 0;
        return false;
    }

    /// <summary>Best-effort conversion of a raw CLI value (long/int/string) to a long.</summary>
    private static bool TryAsInt64(object raw, out long value)
    {
        switch (raw)
        {
            case long l: value = l; return true;
            case int i:  value = i; return true;
            // NumberStyles.Integer allows a sign and surrounding whitespace but no decimal point
            // or separators, so "1.5" fails.
            case string s: return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            default: value = 0; return false;
        }
    }

    /// <summary>Converts a DateTime (any kind) to canonical UTC ticks for column storage.</summary>
    public static long ToTicks(System.DateTime dt) => dt.Kind switch
    {
        System.DateTimeKind.Utc => dt.Ticks,
        System.DateTimeKind.Local => dt.ToUniversalTime().Ticks,
        System.DateTimeKind.Unspecified => System.DateTime.SpecifyKind(dt, System.DateTimeKind.Utc).Ticks,
        _ => dt.Ticks,
    };

    /// <summary>
    /// An int is rejected here and throws FormatException, although FromTicks accepts one.
    /// </summary>
    private static long ToUtcTicks(object raw) => raw switch
    {
        long l => l,
        System.DateTime dt => ToTicks(dt),
        System.DateTimeOffset dto => dto.UtcTicks,
        string s => ParseDateTime(s),
        _ => throw new System.FormatException($"Cannot coerce value of type {raw.GetType().Name} to xsd:dateTime.")
    };

    /// <summary>
    /// Same parse rules as TryParseDateTime, but failure throws instead of returning false.
    /// </summary>
    private static long ParseDateTime(string s)
    {
        if (!System.DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            throw new System.FormatException($"Value '{s}' is not a valid xsd:dateTime.");
        return dt.Ticks;
    }

    /// <summary>
    /// Invariant formatting keeps 1.5 as "1.5" whatever the thread culture is.
    /// </summary>
    private static string ToString(object raw) => raw switch
    {
        string s => s,
        _ => Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty
    };

    /// <summary>
    /// Strings parse with the invariant culture, so "1,5" throws FormatException.
    /// </summary>
    private static double ToDouble(object raw) => raw switch
    {
        double d => d,
        string s => double.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToDouble(raw, CultureInfo.InvariantCulture)
    };

    private static float ToSingle(object raw) => raw switch
    {
        float f => f,
        string s => float.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToSingle(raw, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Convert rounds non-integers to even: 2.5 becomes 2 and 3.5 becomes 4. The string "2.5"
    /// throws.
    /// </summary>
    private static int ToInt32(object raw) => raw switch
    {
        int i => i,
        string s => int.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToInt32(raw, CultureInfo.InvariantCulture)
    };

    private static long ToInt64(object raw) => raw switch
    {
        long l => l,
        string s => long.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(raw, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// bool.Parse rejects "1"/"0", while a non-string number converts as nonzero = true.
    /// </summary>
    private static bool ToBoolean(object raw) => raw switch
    {
        bool b => b,
        string s => bool.Parse(s),
        _ => Convert.ToBoolean(raw, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Equals 621,355,968,000,000,000 ticks. It depends on no other field, so its declaration order
    /// does not matter.
    /// </summary>
    private static readonly long UnixEpochTicks = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).Ticks;
}
