/*
 * Turns one parsed JSON response into rows: UTC tick timestamps plus typed, named columns, and
 * joins several such results into one. Map pulls the timestamp matches with JSONPath, drops null
 * or missing ones, and parses the rest into ticks. Each configured column's matches are then
 * aligned by index to the kept timestamp rows and built into a typed column that carries an
 * optional null mask. Every non-trivial result, from Map or from Merge, goes through
 * SortByTimestamp, so rows come out in ascending time order. Merge joins the parts' columns by
 * position, using the type and name of the first part's column.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Connect.IETF.Http.Config;

namespace Selravo.Connect.IETF.Http.Http;

/// <summary>
/// Result of applying an endpoint's path expressions and timestamp/value mappings
/// to a parsed JSON document. Timestamps are .NET tick counts (UTC).
/// </summary>
internal static class ResponseMapper
{
    /// <summary>
    /// Shared by <see cref="HttpSource"/> and unit tests so mapping stays in sync with shipping code.
    /// </summary>
    public static (long[] Timestamps, Column[] Columns) Map(
        JsonElement root,
        EndpointConfig endpoint,
        JsonPathExtractor extractor)
        => Map(
            root,
            endpoint.TimestampPath,
            endpoint.TimestampFormat,
            endpoint.TimestampCustomFormat,
            endpoint.Columns,
            extractor);

    /// <summary>
    /// Each column path is evaluated separately and matched to timestamps by position, so the Nth
    /// match of a column path belongs to the Nth timestamp match. Any parse failure, such as a
    /// malformed timestamp or a wrong JSON kind for a column type, throws out of this method.
    /// </summary>
    public static (long[] Timestamps, Column[] Columns) Map(
        JsonElement root,
        string timestampPath,
        string timestampFormat,
        string? timestampCustomFormat,
        IReadOnlyList<ColumnMapping> columnMappings,
        JsonPathExtractor extractor)
    {
        // All paths are JSONPath expressions; flat column keys are written as $.field.
        // Extract the timestamp array — one entry per row the endpoint produced. We don't
        // know how many rows there will be until we look at the timestamps, so the column
        // extraction at the end aligns every column to the kept timestamp rows.
        var tsElements = extractor.ExtractArray(root, timestampPath);

        // Parse timestamps into ticks. Missing path or null values become null entries,
        // which we filter out of both the timestamp and every column in lockstep.
        var keep = new List<int>(tsElements.Length);
        // Records the indices of usable timestamp matches. Column matches are selected by these
        // same indices later, so a row with a null timestamp is dropped from every column.
        for (var i = 0; i < tsElements.Length; i++)
        {
            if (tsElements[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                continue;
            }
            keep.Add(i);
        }

        var compact = new JsonElement[keep.Count];
        for (var k = 0; k < keep.Count; k++)
        {
            compact[k] = tsElements[keep[k]];
        }

        // Only the compacted timestamps are parsed, so the result has exactly keep.Count entries,
        // one per kept row.
        var timestamps = ParseTimestamps(compact, timestampFormat, timestampCustomFormat);
        var columns = new Column[columnMappings.Count];
        for (var c = 0; c < columnMappings.Count; c++)
        {
            // For example, timestamp matches [t0, null, t2] give keep = [0, 2]. A column whose
            // path matched [a, b, c] becomes [a, c], and one that matched only [a, b] becomes [a,
            // null] because index 2 is past its matches.
            columns[c] = MapColumn(root, columnMappings[c], keep, extractor);
        }
        return SortByTimestamp(timestamps, columns);
    }

    /// <summary>
    /// Sort rows by ascending timestamp when they aren't already. Many devices' poll
    /// endpoints return newest-first to make "latest reading" cheap, but Selravo
    /// Atlas write semantics assume forward chronological order. If timestamps were
    /// already strictly increasing — or if there's only one row — the inputs are
    /// returned unchanged so we don't pay for index/column allocation on the common
    /// happy path.
    /// </summary>
    internal static (long[] Timestamps, Column[] Columns) SortByTimestamp(long[] timestamps, Column[] columns)
    {
        var n = timestamps.Length;
        // Zero or one row needs no sorting, so the input arrays are returned as they are.
        if (n < 2)
        {
            return (timestamps, columns);
        }
        var alreadySorted = true;
        // Equal neighbouring timestamps count as ordered. Only a strict decrease forces a sort.
        for (var i = 1; i < n; i++)
        {
            if (timestamps[i] < timestamps[i - 1])
            {
                alreadySorted = false;
                break;
            }
        }
        if (alreadySorted)
        {
            return (timestamps, columns);
        }

        // Builds a permutation of row indices. LINQ OrderBy is a stable sort, so rows with equal
        // timestamps keep their relative order. For example, timestamps [30, 10, 20] give order
        // [1, 2, 0] and sorted timestamps [10, 20, 30].
        var order = Enumerable.Range(0, n).OrderBy(i => timestamps[i]).ToArray();
        var sortedTs = Permute(timestamps, order);
        var sortedCols = new Column[columns.Length];
        for (var c = 0; c < columns.Length; c++)
        {
            // Every column is permuted with the same order array as the timestamps, which keeps
            // each value on its timestamp's row.
            sortedCols[c] = Reorder(columns[c], order);
        }
        return (sortedTs, sortedCols);
    }

    /// <summary>
    /// Uses record `with` copies, so the input column is not modified. The null mask and the value
    /// array are permuted together. A column type not listed here is returned in its old order.
    /// </summary>
    private static Column Reorder(Column col, int[] order) => col switch
    {
        DoubleColumn dc => dc with { Nulls = Permute(dc.Nulls, order), Values = Permute(dc.Values, order) },
        FloatColumn fc => fc with { Nulls = Permute(fc.Nulls, order), Values = Permute(fc.Values, order) },
        LongColumn lc => lc with { Nulls = Permute(lc.Nulls, order), Values = Permute(lc.Values, order) },
        IntColumn ic => ic with { Nulls = Permute(ic.Nulls, order), Values = Permute(ic.Values, order) },
        BoolColumn bc => bc with { Nulls = Permute(bc.Nulls, order), Values = Permute(bc.Values, order) },
        // DateTimeColumn stores ticks as long[] under Ticks, not Values.
        DateTimeColumn tc => tc with { Nulls = Permute(tc.Nulls, order), Ticks = Permute(tc.Ticks, order) },
        StringColumn sc => sc with { Nulls = Permute(sc.Nulls, order), Values = Permute(sc.Values, order) },
        _ => col
    };

    /// <summary>
    /// Gather-style permutation: output slot i takes the source element at order[i].
    /// </summary>
    private static T[] Permute<T>(T[] source, int[] order)
    {
        var result = new T[order.Length];
        for (var i = 0; i < order.Length; i++)
        {
            result[i] = source[order[i]];
        }
        return result;
    }

    /// <summary>
    /// A column without a null mask keeps a null mask after reordering, rather than gaining an
    /// all-false array.
    /// </summary>
    private static bool[]? Permute(bool[]? nulls, int[] order)
        => nulls is null ? null : Permute<bool>(nulls, order);

    /// <summary>
    /// Concatenates parts in list order, then sorts the combined rows, so parts may overlap or
    /// arrive in any time order.
    /// </summary>
    public static (long[] Timestamps, Column[] Columns) Merge(
        IReadOnlyList<(long[] Timestamps, Column[] Columns)> parts)
    {
        if (parts.Count == 0)
        {
            return ([], []);
        }
        if (parts.Count == 1)
        {
            // A single part is returned as is, without re-sorting.
            return parts[0];
        }

        var totalRows = parts.Sum(p => p.Timestamps.Length);
        var timestamps = new long[totalRows];
        var off = 0;
        // Copies each part's timestamps at a running offset. The same part order is used for the
        // columns below, so rows stay aligned.
        foreach (var (ts, _) in parts)
        {
            ts.CopyTo(timestamps, off);
            off += ts.Length;
        }

        // With no columns in the first part, only the concatenated timestamps are returned, and
        // they are not sorted.
        if (parts[0].Columns.Length == 0)
        {
            return (timestamps, []);
        }

        // The column count comes from the first part. Column c of the result gathers column c from
        // every part.
        var colCount = parts[0].Columns.Length;
        var merged = new Column[colCount];
        for (var c = 0; c < colCount; c++)
        {
            merged[c] = MergeColumn(parts.Select(p => p.Columns[c]).ToArray(), totalRows);
        }
        return SortByTimestamp(timestamps, merged);
    }

    private static long[] ParseTimestamps(JsonElement[] elements, string format, string? customFormat)
    {
        var result = new long[elements.Length];
        for (var i = 0; i < elements.Length; i++)
        {
            result[i] = ParseTimestamp(elements[i], format, customFormat);
        }
        return result;
    }

    /// <summary>
    /// The format name is matched exactly and case-sensitively. Any other value, including an empty
    /// one, falls through to general date parsing.
    /// </summary>
    private static long ParseTimestamp(JsonElement el, string format, string? customFormat)
    {
        switch (format)
        {
            case "UnixSeconds":
            {
                // Accepts either a JSON number or a numeric string. One second is 10,000,000
                // ticks, so the value 60 adds 600,000,000 ticks to the Unix epoch.
                var v = el.ValueKind == JsonValueKind.Number
                    ? el.GetInt64()
                    : long.Parse(el.GetString()!, CultureInfo.InvariantCulture);
                return DateTimeOffset.FromUnixTimeSeconds(v).UtcDateTime.Ticks;
            }
            case "UnixMilliseconds":
            {
                // Same input forms as UnixSeconds. One millisecond is 10,000 ticks.
                var v = el.ValueKind == JsonValueKind.Number
                    ? el.GetInt64()
                    : long.Parse(el.GetString()!, CultureInfo.InvariantCulture);
                return DateTimeOffset.FromUnixTimeMilliseconds(v).UtcDateTime.Ticks;
            }
            case "Custom":
            {
                // Falls back to raw text for a numeric JSON value, since GetString on a number
                // throws. With no custom format, "o" is the round-trip
                // pattern.
                var ts = DateTime.ParseExact(
                    el.ValueKind == JsonValueKind.String ? el.GetString()! : el.GetRawText(),
                    customFormat ?? "o",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal);
                // AssumeUniversal without AdjustToUniversal returns a local-kind value, and
                // ToUniversalTime converts it back to UTC before the ticks are taken.
                return ts.ToUniversalTime().Ticks;
            }
            default:
            {
                // AdjustToUniversal converts any explicit offset to UTC, and AssumeUniversal
                // treats text without an offset as UTC. The resulting ticks are therefore UTC with
                // no further conversion.
                var ts = DateTime.Parse(
                    el.GetString() ?? el.GetRawText(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                return ts.Ticks;
            }
        }
    }

    private static Column MapColumn(JsonElement root, ColumnMapping mapping, List<int> keep, JsonPathExtractor extractor)
    {
        var raw = extractor.ExtractArray(root, mapping.Path);
        // Align to the same kept rows as the timestamp array.
        var elements = new JsonElement[keep.Count];
        for (var i = 0; i < keep.Count; i++)
        {
            // A kept row index past this column's match count becomes a null cell instead of
            // failing.
            elements[i] = keep[i] < raw.Length ? raw[keep[i]] : JsonPathExtractor.NullElement;
        }

        var n = keep.Count;
        // The type name is compared case-insensitively, and any unrecognised type produces a
        // string column.
        return mapping.Type.ToLowerInvariant() switch
        {
            "double" => BuildDouble(mapping.Name, elements, n, mapping.Scale, mapping.Offset),
            "float" => BuildFloat(mapping.Name, elements, n, mapping.Scale, mapping.Offset),
            "long" => BuildLong(mapping.Name, elements, n),
            "int" => BuildInt(mapping.Name, elements, n),
            "bool" => BuildBool(mapping.Name, elements, n),
            "datetime" => BuildDateTime(mapping.Name, elements, n),
            _ => BuildString(mapping.Name, elements, n),
        };
    }

    /// <summary>
    /// Scale is applied before offset. For example, a raw value of 215 with scale 0.1 and offset
    /// -10 gives 21.5 - 10 = 11.5. GetDouble throws for a JSON string, even a numeric one.
    /// </summary>
    private static Column BuildDouble(string name, JsonElement[] els, int n, double scale, double offset)
    {
        var vals = new double[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
            }
            else
            {
                vals[i] = els[i].GetDouble() * scale + offset;
            }
        }
        // The null mask is attached only when at least one row is null. Null rows keep the default
        // 0 in Values.
        return new DoubleColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column BuildFloat(string name, JsonElement[] els, int n, double scale, double offset)
    {
        var vals = new float[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
            }
            else
            {
                // Scaling is computed in double and narrowed to float only at the end.
                vals[i] = (float)(els[i].GetDouble() * scale + offset);
            }
        }
        return new FloatColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column BuildLong(string name, JsonElement[] els, int n)
    {
        var vals = new long[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
            }
            else
            {
                // GetInt64 throws for a value that is not a JSON number, or a number with a
                // fraction or outside the long range.
                vals[i] = els[i].GetInt64();
            }
        }
        return new LongColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column BuildInt(string name, JsonElement[] els, int n)
    {
        var vals = new int[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
            }
            else
            {
                // GetInt32 likewise rejects fractions and anything outside the int range.
                vals[i] = els[i].GetInt32();
            }
        }
        return new IntColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column BuildBool(string name, JsonElement[] els, int n)
    {
        var vals = new bool[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
            }
            else
            {
                // Only JSON true or false is accepted. A string such as "true" makes GetBoolean
                // throw.
                vals[i] = els[i].GetBoolean();
            }
        }
        return new BoolColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column BuildDateTime(string name, JsonElement[] els, int n)
    {
        var vals = new long[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
            }
            else
            {
                // Parsed with the same UTC rules as the default timestamp format and stored as
                // ticks.
                var s = els[i].GetString() ?? els[i].GetRawText();
                vals[i] = DateTime.Parse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).Ticks;
            }
        }
        return new DateTimeColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column BuildString(string name, JsonElement[] els, int n)
    {
        var vals = new string[n];
        var nulls = new bool[n];
        var anyNull = false;
        for (var i = 0; i < n; i++)
        {
            if (i >= els.Length || els[i].ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                nulls[i] = true;
                anyNull = true;
                // Null rows get an empty string, so Values never holds a null reference and the
                // mask alone marks the nulls.
                vals[i] = "";
            }
            else
            {
                // Non-string values keep their JSON text. For example, 42 becomes "42", and an
                // object becomes its serialized JSON.
                vals[i] = els[i].ValueKind == JsonValueKind.String ? els[i].GetString()! : els[i].GetRawText();
            }
        }
        return new StringColumn(name, anyNull ? nulls : null, vals);
    }

    private static Column MergeColumn(Column[] parts, int totalRows)
    {
        // Dispatches on the first part's column type and casts every other part to that type. The
        // merged column takes the first part's name.
        return parts[0] switch
        {
            DoubleColumn => MergeTyped<double>(parts, totalRows,
                c => ((DoubleColumn)c).Values,
                c => ((DoubleColumn)c).Nulls,
                (n, vals, nulls) => new DoubleColumn(((DoubleColumn)parts[0]).Name, nulls, vals), 0),
            FloatColumn => MergeTyped<float>(parts, totalRows,
                c => ((FloatColumn)c).Values,
                c => ((FloatColumn)c).Nulls,
                (n, vals, nulls) => new FloatColumn(((FloatColumn)parts[0]).Name, nulls, vals), 0f),
            LongColumn => MergeTyped<long>(parts, totalRows,
                c => ((LongColumn)c).Values,
                c => ((LongColumn)c).Nulls,
                (n, vals, nulls) => new LongColumn(((LongColumn)parts[0]).Name, nulls, vals), 0L),
            IntColumn => MergeTyped<int>(parts, totalRows,
                c => ((IntColumn)c).Values,
                c => ((IntColumn)c).Nulls,
                (n, vals, nulls) => new IntColumn(((IntColumn)parts[0]).Name, nulls, vals), 0),
            BoolColumn => MergeTyped<bool>(parts, totalRows,
                c => ((BoolColumn)c).Values,
                c => ((BoolColumn)c).Nulls,
                (n, vals, nulls) => new BoolColumn(((BoolColumn)parts[0]).Name, nulls, vals), false),
            DateTimeColumn => MergeTyped<long>(parts, totalRows,
                c => ((DateTimeColumn)c).Ticks,
                c => ((DateTimeColumn)c).Nulls,
                (n, vals, nulls) => new DateTimeColumn(((DateTimeColumn)parts[0]).Name, nulls, vals), 0L),
            StringColumn sc => MergeStrings(sc.Name, parts, totalRows),
            _ => parts[0],
        };
    }

    /// <summary>
    /// Values from each part are copied at a running offset. The null mask is allocated only when
    /// some part has one, and parts without a mask leave false in their range. For example, parts
    /// of 3 and 2 rows where only the second has the mask [true, false] merge to [F, F, F, T, F].
    /// </summary>
    private static Column MergeTyped<T>(
        Column[] parts,
        int totalRows,
        Func<Column, T[]> getValues,
        Func<Column, bool[]?> getNulls,
        Func<int, T[], bool[]?, Column> build,
        T defaultValue)
    {
        var vals = new T[totalRows];
        bool[]? nulls = null;
        var off = 0;
        foreach (var p in parts)
        {
            var pv = getValues(p);
            pv.CopyTo(vals, off);
            var pn = getNulls(p);
            if (pn is not null)
            {
                nulls ??= new bool[totalRows];
                pn.CopyTo(nulls, off);
            }
            // The offset advances by the part's value count, which matches its timestamp count, so
            // the columns stay aligned with the concatenated timestamps.
            off += pv.Length;
        }
        return build(totalRows, vals, nulls);
    }

    private static Column MergeStrings(string name, Column[] parts, int totalRows)
    {
        var vals = new string[totalRows];
        bool[]? nulls = null;
        var off = 0;
        // Same layout as MergeTyped for string columns. The foreach casts each part to
        // StringColumn.
        foreach (StringColumn sc in parts)
        {
            sc.Values.CopyTo(vals, off);
            if (sc.Nulls is not null)
            {
                nulls ??= new bool[totalRows];
                sc.Nulls.CopyTo(nulls, off);
            }
            off += sc.Values.Length;
        }
        return new StringColumn(name, nulls, vals);
    }
}
