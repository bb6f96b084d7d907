using System.Globalization;
using System.Text;

namespace Selravo.Atlas.QueryEngine.Execution;

/// <summary>
/// Shared helpers for Cypher value semantics (aggregation keys, display strings, string comparisons).
/// </summary>
public static class CypherValues
{
    /// <summary>
    /// Produces a stable string key for grouping, sorting, distinct evaluation, and lookup tables.
    /// Supports composite keys (lists of values) and structurally normalizes numeric types,
    /// booleans, strings, dictionaries, and collections.
    /// </summary>
    public static string ToCompositeKey(object?[] values)
    {
        // Zero values give the empty string, which differs from a single null, rendered as "∅".
        if (values.Length == 0) return "";
        // One value is keyed bare, without list brackets, so single-column keys match ToKeyString
        // of that value.
        if (values.Length == 1) return ToKeyString(values[0]);
        
        var sb = new StringBuilder();
        AppendList(sb, values);
        return sb.ToString();
    }

    /// <summary>
    /// <para>
    /// Converts any supported value to a structural, collision-resistant string key.
    /// Strings are explicitly wrapped with custom escaping to guarantee structural collision
    /// resistance against nested dictionaries and lists (e.g., string "a,b" and list <c>["a", "b"]</c>
    /// will produce different keys). Null is rendered with a distinct sentinel character.
    /// </para>
    /// <para>
    /// Numerics are numerically normalized so that equal numeric values of different physical C#
    /// types or floating point representations collide correctly (e.g., <c>1</c> and <c>1.0</c>).
    /// </para>
    /// </summary>
    public static string ToKeyString(object? value)
    {
        var sb = new StringBuilder();
        AppendKey(sb, value);
        return sb.ToString();
    }

    private static void AppendKey(StringBuilder sb, object? value)
    {
        switch (value)
        {
            case null:
                // The sentinel is escaped inside strings, so a null can never equal a string key.
                sb.Append('∅');
                break;
            case string s:
                // Type prefixes keep kinds apart, e.g. string "1" gives "s:1" and int 1 gives
                // "n:1".
                sb.Append("s:");
                AppendEscaped(sb, s);
                break;
            case bool b:
                sb.Append(b ? "b:1" : "b:0");
                break;
            case sbyte or byte or short or ushort or int or uint or long:
                sb.Append("n:").Append(Convert.ToInt64(value));
                break;
            case ulong u:
                // ulong is kept separate because values above long.MaxValue would overflow
                // Convert.ToInt64.
                sb.Append("n:").Append(u);
                break;
            case float or double:
                var d = Convert.ToDouble(value);
                // Integral doubles within long range key as integers, so 1.0 and 1 both give
                // "n:1"; others use round-trip "R" text, e.g. 1.5 gives "n:1.5".
                if (double.IsFinite(d) && d == Math.Floor(d) && d >= long.MinValue && d <= long.MaxValue)
                    sb.Append("n:").Append((long)d);
                else
                    sb.Append("n:").Append(d.ToString("R", CultureInfo.InvariantCulture));
                break;
            case decimal m:
                // Same rule as doubles, so 2.0m matches integer 2.
                if (m == Math.Floor(m) && m >= long.MinValue && m <= long.MaxValue)
                    sb.Append("n:").Append((long)m);
                else
                {
                    // Trailing fractional zeros are dropped so 1.50m and 1.5m give the same key.
                    var text = m.ToString(CultureInfo.InvariantCulture);
                    if (text.Contains('.')) text = text.TrimEnd('0').TrimEnd('.');
                    sb.Append("n:").Append(text);
                }
                break;
            case System.Collections.IDictionary dict:
                var kvPairs = new List<string>();
                foreach (System.Collections.DictionaryEntry kv in dict)
                {
                    var pair = new StringBuilder();
                    AppendEscaped(pair, kv.Key?.ToString() ?? "");
                    pair.Append('=');
                    AppendKey(pair, kv.Value);
                    kvPairs.Add(pair.ToString());
                }
                // Entries are sorted ordinally so dictionaries with equal contents key equally
                // regardless of enumeration order.
                kvPairs.Sort(StringComparer.Ordinal);
                sb.Append('{').Append(string.Join(',', kvPairs)).Append('}');
                break;
            // A path is keyed by its nodes and relationships, not by its type name.
            case PathRef path:
                sb.Append("p:");
                AppendList(sb, path.Nodes.Cast<object?>().ToArray());
                AppendList(sb, path.Relationships.Cast<object?>().ToArray());
                break;
            // Must stay after the dictionary and string cases, since both are also IEnumerable.
            case System.Collections.IEnumerable list:
                AppendList(sb, Materialize(list));
                break;
            default:
                sb.Append("o:");
                AppendEscaped(sb, value.ToString() ?? "");
                break;
        }
    }

    private static void AppendList(StringBuilder sb, object?[] items)
    {
        sb.Append('[');
        for (int i = 0; i < items.Length; i++)
        {
            if (i > 0) sb.Append(',');
            AppendKey(sb, items[i]);
        }
        sb.Append(']');
    }

    /// <summary>
    /// Escaping every structural character keeps a string "a,b" from matching the list ["a","b"].
    /// </summary>
    private static void AppendEscaped(StringBuilder sb, string s)
    {
        foreach (var c in s)
        {
            switch (c)
            {
                case ',':
                case '=':
                case '[':
                case ']':
                case '{':
                case '}':
                case '\\':
                case '∅':
                    sb.Append('\\');
                    break;
            }
            sb.Append(c);
        }
    }

    private static object?[] Materialize(System.Collections.IEnumerable list)
    {
        var items = new List<object?>();
        foreach (var item in list) items.Add(item);
        return items.ToArray();
    }

    /// <summary>
    /// Converts a value to a user-facing string representation.
    /// Numeric values use invariant-culture round-trip formatting so comparison is locale-independent.
    /// </summary>
    public static string ToDisplayString(object? value) => value switch
    {
        null => "null",
        string s => s,
        bool b => b ? "true" : "false",
        double d => d.ToString("R", CultureInfo.InvariantCulture),
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        System.Collections.IDictionary dict => FormatMap(dict),
        System.Collections.IEnumerable list => FormatList(list),
        _ => value.ToString() ?? "null"
    };

    private static string FormatList(System.Collections.IEnumerable list)
    {
        var items = new List<string>();
        foreach (var v in list)
            items.Add(ToDisplayString(v));
        return $"[{string.Join(", ", items)}]";
    }

    private static string FormatMap(System.Collections.IDictionary dict)
    {
        var entries = new List<string>();
        foreach (System.Collections.DictionaryEntry kv in dict)
            entries.Add($"{kv.Key}: {ToDisplayString(kv.Value)}");
        return $"{{{string.Join(", ", entries)}}}";
    }
}
