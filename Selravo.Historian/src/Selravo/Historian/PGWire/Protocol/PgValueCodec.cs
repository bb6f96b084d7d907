using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Selravo.Historian.PGWire.Protocol;

// Text- and binary-format codec for the fixed column type set.
internal static class PgValueCodec
{
    // 2000-01-01T00:00:00Z, the binary timestamp/timestamptz epoch (microseconds since).
    private static readonly DateTime PgEpoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Formats a historian timestamp for the wire. A Local stamp is converted
    // to UTC; a Kind-unspecified stamp is treated as already-UTC wall-clock:
    // converting it with ToUniversalTime() would shift it by the host zone.
    //
    // The value is emitted at microsecond precision (Selravo ticks are 100 ns
    // and would otherwise render as
    // "2025-02-28 20:05:46.440963400+00"): ticks are rounded half-up
    // to the nearest microsecond, except at the very top of the DateTime
    // range, where they are truncated.
    internal static string FormatTimestampTz(DateTime timestamp)
    {
        var utc = timestamp.Kind == DateTimeKind.Local ? timestamp.ToUniversalTime() : timestamp;
        // TicksPerMicrosecond is 10, so adding 5 rounds half-up: ticks ending in 15 become 20 and
        // ticks ending in 14 become 10. Within 9 ticks of MaxValue, adding 5 could pass MaxValue
        // and make the DateTime constructor throw, so those ticks are truncated instead.
        var microTicks = utc.Ticks > DateTime.MaxValue.Ticks - (TimeSpan.TicksPerMicrosecond - 1)
            ? utc.Ticks / TimeSpan.TicksPerMicrosecond * TimeSpan.TicksPerMicrosecond
            : (utc.Ticks + TimeSpan.TicksPerMicrosecond / 2)
                / TimeSpan.TicksPerMicrosecond * TimeSpan.TicksPerMicrosecond;
        var microUtc = new DateTime(microTicks, DateTimeKind.Utc);
        // microsecond precision, trailing zeros trimmed:
        // "2025-02-28 21:05:46+00" or "...21:05:46.440963+00".
        var value = microUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // This is the sub-second part in microseconds, 0 to 999999. For example, 4409634
        // sub-second ticks round to 4409630, giving 440963; 500000 prints as ".5".
        var micro = (int)((microUtc.Ticks % TimeSpan.TicksPerSecond) / TimeSpan.TicksPerMicrosecond);
        if (micro != 0)
        {
            value += "." + micro.ToString("D6", CultureInfo.InvariantCulture).TrimEnd('0');
        }
        return value + "+00";
    }

    /// <summary>
    /// Null stays null so callers can emit SQL NULL. Booleans use the t/f text forms.
    /// </summary>
    internal static string FormatValue(object? value) => value switch
    {
        null => null!,
        bool b => b ? "t" : "f",
        // "R" round-trip so double/float precision isn't mangled.
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        IFormattable fmt => fmt.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };

    // Binary-format result encoding (when a client requests
    // binary via the Bind result-format codes). int4/int8 are big-endian ints,
    // float8 is the IEEE-754 bits, bool is one byte, timestamptz is a
    // big-endian int64 of microseconds since 2000-01-01 UTC; every other type
    // falls back to its UTF-8 text bytes.
    internal static byte[] EncodeBinary(string value, int oid)
    {
        // A failed parse for int4, int8, float8 or timestamptz falls through to the exception.
        // Bool never fails, because any text not read as true encodes as 0.
        switch (oid)
        {
            case 23: // int4
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i4))
                    return Int32Bytes(i4);
                break;
            case 20: // int8
                if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i8))
                    return Int64Bytes(i8);
                break;
            case 701: // float8
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f8))
                    return Int64Bytes(BitConverter.DoubleToInt64Bits(f8));
                break;
            case 16: // bool
                return new[] { (byte)(IsTrueText(value) ? 1 : 0) };
            case 1184: // timestamptz, microseconds since the Postgres epoch
                if (TryParseTimestamp(value, out var ts))
                {
                    // Dividing ticks by 10 gives microseconds; integer division truncates toward
                    // zero.
                    return Int64Bytes((ts.Ticks - PgEpoch.Ticks) / 10);
                }
                break;
            default:
                return Encoding.UTF8.GetBytes(value);
        }
        throw new InvalidOperationException($"value \"{value}\" cannot be encoded in the binary format of type OID {oid}");
    }

    // The highest $n placeholder in sql.
    internal static int MaxParameterNumber(string sql)
    {
        var max = 0;
        // The callback returns null, so nothing is replaced and only the maximum is gathered.
        // Placeholders inside quotes are not counted, and 0 means none.
        ScanPlaceholders(sql, (number, _, _) =>
        {
            max = Math.Max(max, number);
            return null;
        });
        return max;
    }

    // Inlines each $n placeholder with its bound value as a SQL literal.
    // Binary parameters are decoded by their declared type OID first (an
    // undeclared type is rejected); numbers (int8/int4/float8) are validated
    // and inlined bare, everything else as an escaped quoted literal.
    internal static string SubstituteParameters(string sql, byte[]?[] values, short[] formats, int[] paramOids)
    {
        return ScanPlaceholders(sql, (number, _, _) =>
        {
            var index = number - 1;
            // $0 and numbers beyond the bound values are left in the SQL as written.
            if (index < 0 || index >= values.Length)
            {
                return null;
            }
            var raw = values[index];
            if (raw == null)
            {
                return "NULL";
            }
            // No codes means all text, one code applies to every parameter, otherwise codes are
            // per parameter. A missing entry counts as text (0).
            var format = formats.Length == 0
                ? (short)0
                : formats.Length == 1 ? formats[0] : index < formats.Length ? formats[index] : (short)0;
            var oid = index < paramOids.Length ? paramOids[index] : 0;
            string text;
            // Binary values need a declared OID from this set; 25 is decoded as UTF-8.
            if (format == 1 && oid is not (16 or 20 or 23 or 25 or 701 or 1184))
            {
                throw new InvalidOperationException($"cannot decode binary parameter ${number}: its type was not declared (OID {oid})");
            }
            // A binary value of the wrong length for its OID is decoded as UTF-8 text.
            text = format == 0 ? Encoding.UTF8.GetString(raw) : DecodeBinary(raw, oid);
            var numeric = oid is 20 or 23 or 701;
            if (numeric)
            {
                // Any text that double parsing accepts is inlined bare, including for int4 and
                // int8.
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    throw new InvalidOperationException($"parameter ${number} is not a valid value for type OID {oid}: \"{text}\"");
                }
                return text;
            }
            // Embedded quotes are doubled: O'Brien becomes 'O''Brien'.
            return "'" + text.Replace("'", "''") + "'";
        });
    }

    // Single pass copying the SQL, replacing each $n outside string literals
    // via replace(number, start, end) -> literal (null = leave as-is).
    private static string ScanPlaceholders(string sql, Func<int, int, int, string?> replace)
    {
        var sb = new StringBuilder(sql.Length + 32);
        var inString = false;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            if (c == '\'')
            {
                // A doubled quote toggles twice, so the scan stays inside the literal.
                inString = !inString;
                sb.Append(c);
                continue;
            }
            if (!inString && c == '$' && i + 1 < sql.Length && char.IsAsciiDigit(sql[i + 1]))
            {
                var end = i + 1;
                while (end < sql.Length && char.IsAsciiDigit(sql[end]))
                {
                    end++;
                }
                // NumberStyles.None accepts digits only. A number that overflows int fails to
                // parse and is copied unchanged.
                var literal = int.TryParse(sql.AsSpan(i + 1, end - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                    ? replace(number, i, end)
                    : null;
                sb.Append(literal ?? sql[i..end]);
                // This lands on the last digit, so the loop increment moves to the first character
                // after the number.
                i = end - 1;
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    private static string DecodeBinary(byte[] raw, int oid) => oid switch
    {
        23 when raw.Length == 4 => BinaryPrimitives.ReadInt32BigEndian(raw).ToString(CultureInfo.InvariantCulture),
        20 when raw.Length == 8 => BinaryPrimitives.ReadInt64BigEndian(raw).ToString(CultureInfo.InvariantCulture),
        701 when raw.Length == 8 => BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64BigEndian(raw))
            .ToString("R", CultureInfo.InvariantCulture),
        16 when raw.Length == 1 => raw[0] != 0 ? "t" : "f",
        1184 when raw.Length == 8 => DecodeBinaryTimestamp(BinaryPrimitives.ReadInt64BigEndian(raw)),
        _ => Encoding.UTF8.GetString(raw),
    };

    private static string DecodeBinaryTimestamp(long micros)
    {
        // only microseconds since 2000-01-01 within DateTime's tick range are
        // representable; anything outside is rejected
        var minMicros = (DateTime.MinValue.Ticks - PgEpoch.Ticks) / TimeSpan.TicksPerMicrosecond;
        var maxMicros = (DateTime.MaxValue.Ticks - PgEpoch.Ticks) / TimeSpan.TicksPerMicrosecond;
        if (micros < minMicros || micros > maxMicros)
        {
            throw new InvalidOperationException($"binary timestamptz parameter is outside the representable range ({micros} microseconds from 2000-01-01)");
        }
        return FormatTimestampTz(PgEpoch.AddTicks(micros * TimeSpan.TicksPerMicrosecond));
    }

    // parses a filter value into a UTC instant (naive literals are taken as
    // UTC; explicit offsets are honoured).
    internal static bool TryParseTimestamp(string value, out DateTime utc)
        => DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);

    // Boolean text forms read as true: t, T, 1, or true in any case.
    private static bool IsTrueText(string value)
        => value is "t" or "T" or "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);

    private static byte[] Int32Bytes(int value)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, value);
        return b;
    }

    private static byte[] Int64Bytes(long value)
    {
        var b = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(b, value);
        return b;
    }
}
