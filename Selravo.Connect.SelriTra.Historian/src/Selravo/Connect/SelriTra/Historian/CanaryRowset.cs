using System.Diagnostics.CodeAnalysis;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.SelriTra.Historian;

/// <summary>
/// RowSet builders for Canary history — converts the value types
/// (<see cref="CanaryTag"/>, <see cref="CanaryTvq"/>) into the
/// <see cref="CompoundRowSet"/> columnar containers Atlas's ingestion service expects.
/// Idempotent: same input always produces equal output.
/// </summary>
/// <remarks>
/// Column names follow Atlas's catalog-RowSet conventions
/// (<c>name</c>, <c>description</c>, <c>unit</c>, <c>dataType</c>) for the catalog publish and
/// the conventional data names (<c>Timestamp</c>, <c>Value</c>, <c>Quality</c>) for the
/// history publish. The first declared <see cref="CanaryTvq.DataType"/> drives the Value
/// column's type selection (Int32, Double, Single, String, Boolean, Int64, Byte).
/// </remarks>
internal static class CanaryRowset
{
    /// <summary>Empty catalog rowset with the catalog schema (used by the initial catalog publish).</summary>
    public static CompoundRowSet EmptySchema() => new(
        0,
        [
            new StringColumn("name", null, Array.Empty<string>()),
            new StringColumn("description", null, Array.Empty<string>()),
            new StringColumn("unit", null, Array.Empty<string>()),
            new StringColumn("dataType", null, Array.Empty<string>()),
        ]);

    /// <summary>Builds a full-replace catalog RowSet from the given tag snapshot.</summary>
    public static CompoundRowSet BuildCatalogRowset(IReadOnlyList<CanaryTag> tags)
    {
        int rowCount = tags.Count;
        if (rowCount == 0)
        {
            // An empty snapshot still returns the four catalog columns so a full-replace publish
            // clears the catalog instead of dropping its schema.
            return EmptySchema();
        }

        string[] names = new string[rowCount];
        string[] descriptions = new string[rowCount];
        string[] units = new string[rowCount];
        string[] dataTypes = new string[rowCount];
        bool[]? descriptionNulls = null;
        bool[]? unitNulls = null;
        bool[]? dataTypeNulls = null;

        for (int i = 0; i < rowCount; i++)
        {
            CanaryTag tag = tags[i];
            // Name carries no nulls mask, so a null FullName is written as an empty string
            // indistinguishable from a real empty name.
            names[i] = tag.FullName ?? string.Empty;
            (descriptions[i], descriptionNulls) = AssignNullable(tag.Description, i, rowCount, descriptionNulls);
            (units[i], unitNulls) = AssignNullable(tag.Unit, i, rowCount, unitNulls);
            (dataTypes[i], dataTypeNulls) = AssignNullable(tag.DataType, i, rowCount, dataTypeNulls);
        }

        return new CompoundRowSet(
            rowCount,
            [
                new StringColumn("name", null, names),
                new StringColumn("description", descriptionNulls, descriptions),
                new StringColumn("unit", unitNulls, units),
                new StringColumn("dataType", dataTypeNulls, dataTypes),
            ]);
    }

    // The columnar ingestion path has no null sentinel. Empty source strings collapse to empty
    // strings in the column but the matching validity bit is set, so consumers can distinguish
    // "null" from "empty".
    private static (string Value, bool[]? Nulls) AssignNullable(string? source, int i, int n, bool[]? nulls)
    {
        if (string.IsNullOrEmpty(source))
        {
            // The mask is allocated on the first null only and then threaded back through the
            // tuple, so later rows reuse the same array.
            nulls ??= new bool[n];
            nulls[i] = true;
            return (string.Empty, nulls);
        }

        return (source, nulls);
    }

    /// <summary>
    /// Builds a multi-row Value/Quality/Timestamp-capable RowSet. The Value column's type is
    /// taken from the first row that declares a <see cref="CanaryTvq.DataType"/>; undeclared or
    /// unknown types fall through to a <see cref="DoubleColumn"/>.
    /// </summary>
    /// <remarks>
    /// <see cref="BuildSingleTvqRowset"/> delegates here so single-row and multi-row publishes
    /// share one column-construction code path.
    /// </remarks>
    public static CompoundRowSet BuildTvqRowset(IReadOnlyList<CanaryTvq> tvqs)
    {
        int rowCount = tvqs.Count;
        if (rowCount == 0)
        {
            // An empty batch yields a rowset with no columns at all, unlike the catalog builder
            // which keeps its schema when empty.
            return new CompoundRowSet(0, Array.Empty<Column>());
        }

        long[] timestamps = new long[rowCount];
        int[] qualities = new int[rowCount];
        for (int i = 0; i < rowCount; i++)
        {
            // Timestamps are stored as DateTime ticks (100 ns units since year 1); the Kind is not
            // checked, so callers must pass UTC as the record documents.
            timestamps[i] = tvqs[i].TimestampUtc.Ticks;
            // The quality code is cast from uint to int; codes above int.MaxValue become negative
            // values in the column.
            qualities[i] = (int)tvqs[i].Quality;
        }

        Column valueColumn = BuildValueColumn(tvqs);

        return new CompoundRowSet(
            rowCount,
            [
                new DateTimeColumn("Timestamp", null, timestamps),
                valueColumn,
                new IntColumn("Quality", null, qualities),
            ]);
    }

    /// <summary>Backwards-compatible single-row entry point — delegates to the multi-row builder.</summary>
    public static CompoundRowSet BuildSingleTvqRowset(CanaryTvq tvq) => BuildTvqRowset([tvq]);

    /// <summary>
    /// Picks the right columnar Value container based on the first declared DataType, defaulting
    /// to Double when none is declared. Unknown types store as Double via CLR conversion; rows
    /// whose value cannot convert to the declared type are flagged null via the column's nulls mask.
    /// </summary>
    private static Column BuildValueColumn(IReadOnlyList<CanaryTvq> tvqs)
    {
        // The nulls mask starts from absent values and is then extended by MarkNull for failed
        // conversions, so one array covers both causes.
        int rowCount = tvqs.Count;
        bool[]? nulls = BuildNullsMask(tvqs);
        string? firstDataType = FirstDeclaredDataType(tvqs);
        string normalized = NormalizeDataType(firstDataType);

        switch (normalized)
        {
            // All narrower integer types widen into an Int32 column; UInt32 is routed to Int64
            // instead because its upper half does not fit in Int32.
            case "Int32" or "SByte" or "Int16" or "Byte" or "UInt16":
            {
                int[] values = new int[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    object? raw = tvqs[i].Value;
                    if (raw is null)
                    {
                        // The zero is a placeholder; the row is already flagged null by
                        // BuildNullsMask, so consumers must check the mask before reading it.
                        values[i] = 0;
                    }
                    else if (TryConvert(raw, Convert.ToInt32, out int converted))
                    {
                        values[i] = converted;
                    }
                    else
                    {
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new IntColumn("Value", nulls, values);
            }
            // A UInt64 above long.MaxValue overflows Convert.ToInt64 and that row is flagged null
            // rather than wrapping.
            case "Int64" or "UInt32" or "UInt64":
            {
                long[] values = new long[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    object? raw = tvqs[i].Value;
                    if (raw is null)
                    {
                        values[i] = 0L;
                    }
                    else if (TryConvert(raw, Convert.ToInt64, out long converted))
                    {
                        values[i] = converted;
                    }
                    else
                    {
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new LongColumn("Value", nulls, values);
            }
            case "Single":
            {
                float[] values = new float[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    object? raw = tvqs[i].Value;
                    if (raw is null)
                    {
                        values[i] = 0f;
                    }
                    else if (TryConvert(raw, Convert.ToSingle, out float converted))
                    {
                        values[i] = converted;
                    }
                    else
                    {
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new FloatColumn("Value", nulls, values);
            }
            case "Boolean":
            {
                bool[] values = new bool[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    object? raw = tvqs[i].Value;
                    // A boxed bool is taken directly; only other types go through conversion, so a
                    // string such as "True" converts while "yes" throws FormatException and is
                    // flagged null.
                    if (raw is bool b)
                    {
                        values[i] = b;
                    }
                    else if (raw is not null && TryConvert(raw, Convert.ToBoolean, out bool converted))
                    {
                        values[i] = converted;
                    }
                    else if (raw is not null)
                    {
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new BoolColumn("Value", nulls, values);
            }
            case "String":
            {
                string[] values = new string[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    object? raw = tvqs[i].Value;
                    // No conversion can fail for strings, so only the null rows from
                    // BuildNullsMask are flagged; those slots hold an empty string.
                    values[i] = raw?.ToString() ?? string.Empty;
                }
                return new StringColumn("Value", nulls, values);
            }
            default:
            {
                // Double, or any unrecognised type.
                double[] values = new double[rowCount];
                for (int i = 0; i < rowCount; i++)
                {
                    object? raw = tvqs[i].Value;
                    if (raw is null)
                    {
                        values[i] = 0.0;
                    }
                    else if (TryConvert(raw, Convert.ToDouble, out double converted))
                    {
                        values[i] = converted;
                    }
                    else
                    {
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new DoubleColumn("Value", nulls, values);
            }
        }
    }

    private static bool TryConvert<T>(object value, Func<object, T> convert, [NotNullWhen(true)] out T? result)
    {
        try
        {
            result = convert(value);
            return true;
        }
        catch (Exception ex) when (ex is OverflowException or FormatException or InvalidCastException)
        {
            result = default;
            return false;
        }
    }

    private static void MarkNull(ref bool[]? nulls, int n, int i)
    {
        nulls ??= new bool[n];
        nulls[i] = true;
    }

    /// <summary>
    /// Rows with null or empty DataType are skipped; if no row declares one the result is null,
    /// which NormalizeDataType maps to Double.
    /// </summary>
    private static string? FirstDeclaredDataType(IReadOnlyList<CanaryTvq> tvqs)
    {
        // First row that declares an explicit DataType wins (mid-stream type changes keep
        // the first declaration's column type).
        foreach (CanaryTvq t in tvqs)
        {
            if (!string.IsNullOrEmpty(t.DataType))
            {
                return t.DataType;
            }
        }
        return null;
    }

    private static bool[]? BuildNullsMask(IReadOnlyList<CanaryTvq> tvqs)
    {
        // Lazily materialise the nulls array only when one is actually needed; no-null batches
        // skip the allocation entirely.
        bool[]? nulls = null;
        for (int i = 0; i < tvqs.Count; i++)
        {
            if (tvqs[i].Value is null)
            {
                nulls ??= new bool[tvqs.Count];
                nulls[i] = true;
            }
        }
        return nulls;
    }

    // Accepts both the .NET CLR form ("System.Int32") and the bare form ("Int32").
    // Returns the bare form so the switch arms match uniformly.
    internal static string NormalizeDataType(string? dataType)
    {
        if (string.IsNullOrEmpty(dataType))
        {
            return "Double";
        }
        // The prefix test ignores case but the remainder is returned as written, so "system.int32"
        // yields "int32", which matches no case arm and falls to Double.
        if (dataType.StartsWith("System.", StringComparison.OrdinalIgnoreCase))
        {
            return dataType["System.".Length..];
        }
        return dataType;
    }
}
