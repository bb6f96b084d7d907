using System.Text;

namespace Selravo.Bridge.Abstractions;

/// <summary>
/// How a single path segment is sanitised into legality.
/// Described per-target, singular: <see cref="Apply"/> works on one segment at a
/// time.
/// <para>
/// Created through the static singletons; the concrete rule types are private.
/// A new target that needs its own rule is added here as another private nested
/// class and a singleton.
/// </para>
/// </summary>
public abstract class EgressSegmentRules
{
    // The rules below replace an illegal character with its UTF-8 bytes
    // percent-encoded (the RFC 3986 pct-encoded form, `%XX` per byte). One shared
    // table and two entry points serve every rule that escapes.
    private const string Hex = "0123456789ABCDEF";

    // A byte as `<prefix>XX`: MQTT `%XX`, restricted name `_XX`. An ASCII character is
    // one byte; a non-ASCII one is several, so an escaped character of any alphabet,
    // Latin, Cyrillic, Greek, CJK, emoji, is expressible and stays distinct.
    private static void AppendEscaped(StringBuilder sb, char prefix, byte b)
        => sb.Append(prefix).Append(Hex[b >> 4]).Append(Hex[b & 0xF]);

    // Every byte of the rune's UTF-8 encoding, so a surrogate pair and a BMP
    // character both round-trip and stay distinct.
    private static void AppendEscaped(StringBuilder sb, char prefix, Rune rune)
    {
        // Four bytes covers the longest UTF-8 sequence a single rune encodes to, so the buffer
        // never overflows.
        Span<byte> buf = stackalloc byte[4];
        int n = rune.EncodeToUtf8(buf);
        for (int i = 0; i < n; i++) AppendEscaped(sb, prefix, buf[i]);
    }

    /// <summary>No rules: the value passes through unchanged.</summary>
    public static EgressSegmentRules None { get; } = new NoRules();

    /// <summary>MQTT topic level: escape the three characters MQTT reserves.</summary>
    public static EgressSegmentRules MqttTopicLevel { get; } = new MqttTopicLevelRules();

    /// <summary>URI path segment: escape disallowed characters while preserving RFC 3986 sub-delimiters.</summary>
    public static EgressSegmentRules UriPathSegment { get; } = new UriPathSegmentRules();

    /// <summary>
    /// Restricted-name rule: `[A-Za-z0-9_.-]`, 1 to <paramref name="maxLength"/>
    /// characters.
    /// </summary>
    /// <param name="maxLength">The maximum character count.</param>
    public static EgressSegmentRules RestrictedName(int maxLength)
        => new RestrictedNameRules(maxLength);

    /// <summary>InfluxDB measurement: escape line-protocol delimiters.</summary>
    public static EgressSegmentRules InfluxMeasurement { get; } = new InfluxMeasurementRules();

    /// <summary>Snowpipe channel: restricted-name, 255 characters.</summary>
    public static EgressSegmentRules SnowpipeChannel { get; } = new RestrictedNameRules(255);

    /// <summary>Legalise one path segment.</summary>
    public abstract string Apply(string value);

    // No rules at all.
    private sealed class NoRules : EgressSegmentRules
    {
        public override string Apply(string value) => value;
    }

    // MQTT topic level: MQTT reserves exactly three topic characters, `+` (single-level
    // wildcard), `#` (multi-level wildcard) and `/` (level separator), plus the `%` that
    // Selravo uses as its escape introducer (`%XX` is the UTF-8 byte of each illegal
    // character). Every illegal character escapes to its UTF-8 bytes percent-encoded, so
    // `+sys/2` becomes `%2Bsys%2F2`, stays readable, and stays unique. '#' escapes to
    // `%23`, never to '_', so no two topic-free names collide.
    private sealed class MqttTopicLevelRules : EgressSegmentRules
    {
        /// <summary>
        /// Control characters below space and DEL (127) are escaped too, as well as the four listed
        /// characters.
        /// </summary>
        private static bool Illegal(char c)
            => c is '#' or '%' or '+' or '/' || c < ' ' || c == 127;

        public override string Apply(string value)
        {
            int first = -1;
            for (int i = 0; i < value.Length; i++)
            {
                if (Illegal(value[i]))
                {
                    first = i;
                    break;
                }
            }
            if (first < 0)
                return value;

            // The eight spare characters allow for a few escapes before the builder has to grow;
            // each escaped byte adds two characters.
            StringBuilder sb = new(value.Length + 8);
            // Everything before the first illegal character is copied as one block, and the loop
            // resumes at that character.
            sb.Append(value, 0, first);
            for (int i = first; i < value.Length; i++)
            {
                char c = value[i];
                if (Illegal(c))
                    // MQTT reserves its three wildcard characters, `#`, `+`, `/`, and
                    // `%` itself; every illegal character percent-encodes by its UTF-8
                    // bytes, so it stays readable and stays unique.
                    AppendEscaped(sb, '%', (byte)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }

    // Restricted-name rule: `[A-Za-z0-9_.-]`, 1 to maxLength characters. Anything
    // outside that escapes to its UTF-8 bytes hex-encoded as `_<XX>`, so a non-Latin
    // character stays distinct rather than flattening to '_'.
    private sealed class RestrictedNameRules : EgressSegmentRules
    {
        private readonly int _max;

        public RestrictedNameRules(int maxLength)
        {
            // A maximum of zero or less could never hold even one character, so construction
            // rejects it.
            ArgumentOutOfRangeException.ThrowIfLessThan(maxLength, 1);
            _max = maxLength;
        }

        // '0'-'9', 'A'-'Z', 'a'-'z', '-', '.', '_'.
        private static bool Legal(char c)
            => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '-' or '.' or '_';

        public override string Apply(string value)
        {
            // "." and ".." are legal individually but spell a dot-segment when joined.
            bool dotSegment = value is "." or "..";

            // Fast path: a legal value within the length limit is returned as the same instance,
            // with no allocation.
            if (!dotSegment && value.Length <= _max && value.All(Legal))
                return value;

            // The initial capacity is capped at the maximum, because the output is truncated to
            // that length anyway.
            StringBuilder sb = new(Math.Min(value.Length + 8, _max));
            // Per rune, so an astral character (emoji) escapes by its whole UTF-8
            // being and stays distinct, rather than its two surrogate halves
            // colliding independently.
            foreach (Rune rune in value.EnumerateRunes())
            {
                // A dot is escaped only when the whole value is "." or "..". Then "." becomes
                // "_2E" and ".." becomes "_2E_2E".
                bool legal = rune.IsBmp && Legal((char)rune.Value)
                             && !(dotSegment && rune.Value == '.');
                // An escaped rune costs three characters per UTF-8 byte. For example, a two-byte
                // character costs 6, and a four-byte emoji costs 12.
                int cost = legal ? 1 : 3 * rune.Utf8SequenceLength;
                // Truncation happens only at a whole rune, never partway through an escape
                // sequence. The loop stops at the first rune that does not fit, even if a later,
                // shorter one would fit.
                if (sb.Length + cost > _max)
                    break;
                if (legal)
                    sb.Append((char)rune.Value);
                else
                    AppendEscaped(sb, '_', rune);
            }
            // Empty input returns empty, even though the rule asks for at least one character.
            return sb.ToString();
        }
    }

    // URI path segment, per RFC 3986. `pchar` is `unreserved / sub-delims / ":" / "@"`:
    // unreserved is ALPHA / DIGIT / "-" / "." / "_" / "~", and the sub-delims are
    // `! $ & ' ( ) * + , ; =`. `/`, `?`, `#`, spaces, controls and the rest are not
    // `pchar` and percent-encode as `%XX` over their UTF-8 bytes, upper-case hex per
    // RFC 3986 section 2.1. A legal segment passes through untouched, so a well-formed
    // name such as `sensor_01` keeps its readable (and collision-free) form;
    // `device name` becomes `device%20name`, a space here being `%20` rather than
    // `+`, the query-string encoding.
    private sealed class UriPathSegmentRules : EgressSegmentRules
    {
        private static bool Pchar(char c)
            => c is (>= 'A' and <= 'Z')
                or (>= 'a' and <= 'z')
                or (>= '0' and <= '9')
                or '-' or '.' or '_' or '~'
                or '!' or '$' or '&' or '\'' or '(' or ')' or '*'
                or '+' or ',' or ';' or '=' or ':' or '@';

        public override string Apply(string value)
        {
            int first = -1;
            for (int i = 0; i < value.Length; i++)
            {
                if (!Pchar(value[i]))
                {
                    first = i;
                    break;
                }
            }
            if (first < 0)
                return value;

            StringBuilder sb = new(value.Length + 8);
            sb.Append(value, 0, first);
            // Per rune from the first illegal character, so a surrogate pair escapes
            // by its whole UTF-8 being as one character, not per UTF-16 code unit.
            foreach (Rune rune in value.AsSpan(first).EnumerateRunes())
            {
                // The IsAscii check comes first, so the cast to char only ever sees ASCII values.
                if (rune.IsAscii && Pchar((char)rune.Value))
                    sb.Append((char)rune.Value);
                else
                    AppendEscaped(sb, '%', rune);
            }
            return sb.ToString();
        }
    }

    // InfluxDB measurement: escape the line-protocol delimiters space, comma and
    // backslash with a preceding backslash, so `a,b c` becomes `a\,b\ c`. Line feed
    // and carriage return cannot be escaped and are dropped.
    private sealed class InfluxMeasurementRules : EgressSegmentRules
    {
        private static bool Special(char c)
            => c is '\n' or '\r' or ' ' or ',' or '\\';

        public override string Apply(string value)
        {
            int first = -1;
            for (int i = 0; i < value.Length; i++)
            {
                if (Special(value[i]))
                {
                    first = i;
                    break;
                }
            }
            if (first < 0)
                return value;

            // Each special character adds one backslash, so the extra capacity covers up to eight
            // escapes before the builder grows.
            StringBuilder sb = new(value.Length + 8);
            sb.Append(value, 0, first);
            for (int i = first; i < value.Length; i++)
            {
                char c = value[i];
                // Line feed and carriage return are dropped outright, so the output can be shorter
                // than the input.
                if (c is '\n' or '\r')
                    continue;
                if (c is ' ' or ',' or '\\')
                    sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
