using System;
using System.Collections.Generic;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Aveva.Historian;

/// <summary>
/// The AVEVA Historian-to-<see cref="CompoundRowSet"/> conversion - the only place this
/// adapter constructs shared types, confining the Atlas dependency to one file.
///
/// Two shapes only (D-14.2-17, shape-equipped from the start):
/// <list type="bullet">
/// <item><description>The 3 nullable string columns, in browse-query SELECT order - <c>name</c>,
/// <c>description</c>, <c>unit</c>. Description and unit are nullable (NULL for OpcTags, NULL
/// unit for discrete/string tags); null maps to the standard nullable-cell shape: a shared
/// nulls mask plus an empty string at that index.</description></item>
/// <item><description>TVq rows, column order fixed - <c>Timestamp</c> (UTC ticks),
/// <c>Value</c> (raw <c>vValue</c>, wire type resolved per the type-normalization rule below),
/// <c>Quality</c> (the resolved <see cref="AvevaQuality"/> integer value).</description></item>
/// </list>
/// </summary>
internal static class AvevaRowset
{
    /// <summary>
    /// An empty catalog rowset with the connector's 3-col nullable-string catalog SHAPE and
    /// zero rows - the shape <see cref="BuildCatalogRowset"/> returns when it has no tags.
    /// </summary>
    public static CompoundRowSet EmptySchema() => new(
        RowCount: 0,
        Columns:
        [
            new StringColumn("name", null, []),
            new StringColumn("description", null, []),
            new StringColumn("unit", null, []),
        ]);

    /// <summary>
    /// Builds the bounded browse query's rowset - rows in the supplied (already-capped)
    /// order, the 3-col nullable-string catalog SHAPE D-14.2-17 fixes.
    /// </summary>
    public static CompoundRowSet BuildCatalogRowset(IReadOnlyList<AvevaTag> tags)
    {
        // The row count fixes the length of every column array and of any nulls mask, so all three
        // columns stay the same length.
        var rowCount = tags.Count;
        if (rowCount == 0)
        {
            // Zero tags still return the three named columns, so a consumer sees the same catalog
            // shape whether or not the filter matched.
            return EmptySchema();
        }

        var names = new string[rowCount];
        var descriptions = new string[rowCount];
        var units = new string[rowCount];
        // Masks stay null until a row needs one, so a column with every cell filled carries no
        // mask at all.
        bool[]? descriptionNulls = null;
        bool[]? unitNulls = null;

        for (var i = 0; i < rowCount; i++)
        {
            var tag = tags[i];
            // Name has no mask, so a null name becomes an empty string and the column stays
            // non-nullable.
            names[i] = tag.Name ?? string.Empty;
            (descriptions[i], descriptionNulls) = AssignNullable(tag.Description, i, rowCount, descriptionNulls);
            (units[i], unitNulls) = AssignNullable(tag.Unit, i, rowCount, unitNulls);
        }

        return new CompoundRowSet(
            RowCount: rowCount,
            Columns:
            [
                new StringColumn("name", null, names),
                new StringColumn("description", descriptionNulls, descriptions),
                new StringColumn("unit", unitNulls, units),
            ]);
    }

    /// <summary>
    /// Returns <paramref name="source"/> unchanged when non-empty; otherwise marks index
    /// <paramref name="i"/> in a lazily-allocated nulls mask (shared across the column) and
    /// returns an empty-string placeholder - the standard nullable-cell convention (a benign
    /// value the grid-payload mask supersedes on the wire).
    /// </summary>
    private static (string Value, bool[]? Nulls) AssignNullable(string? source, int i, int rowCount, bool[]? nulls)
    {
        // An empty string is treated as null too, so an empty description or unit is masked
        // exactly like a SQL NULL.
        if (string.IsNullOrEmpty(source))
        {
            // The mask is allocated at the first null with the full row count, and the same array
            // is handed back for every later row.
            nulls ??= new bool[rowCount];
            nulls[i] = true;
            return (string.Empty, nulls);
        }
        return (source, nulls);
    }

    /// <summary>
    /// Builds the bounded history read's rowset - rows in the supplied (already time-ascending,
    /// already type-matched, already capped) order - as Timestamp + Value + Quality columns.
    /// An empty input yields a rowset with no rows and no columns.
    /// </summary>
    public static CompoundRowSet BuildTvqRowset(IReadOnlyList<AvevaTvq> tvqs)
    {
        var rowCount = tvqs.Count;
        if (rowCount == 0)
        {
            // Unlike the catalog, an empty history read has no columns, not even Timestamp, Value
            // and Quality.
            return new CompoundRowSet(RowCount: 0, Columns: []);
        }

        var timestamps = new long[rowCount];
        var qualities = new int[rowCount];
        for (var i = 0; i < rowCount; i++)
        {
            // Timestamps are stored as raw ticks, so they carry no DateTimeKind; the values must
            // already be UTC before they reach this point.
            timestamps[i] = tvqs[i].TimestampUtc.Ticks;
            // Quality is stored as the enum's integer value.
            qualities[i] = (int)tvqs[i].Quality;
        }

        var valueColumn = BuildValueColumn(tvqs);
        return new CompoundRowSet(
            RowCount: rowCount,
            Columns:
            [
                new DateTimeColumn("Timestamp", null, timestamps),
                valueColumn,
                new IntColumn("Quality", null, qualities),
            ]);
    }

    /// <summary>
    /// Builds the typed <c>Value</c> column from the first declared wire type. A null value
    /// or a non-Good quality is masked null up front; a value that fails to convert to the
    /// column type is masked null too.
    /// </summary>
    private static Column BuildValueColumn(IReadOnlyList<AvevaTvq> tvqs)
    {
        var rowCount = tvqs.Count;
        // Null values and non-Good qualities are masked before the typed loops run, so the loops
        // only add the rows that fail conversion.
        var nulls = BuildNullsMask(tvqs);

        // One type is chosen for the whole column from the first row that declares one; later rows
        // of another type are converted to it or masked null.
        switch (NormalizeDataType(FirstDeclaredDataType(tvqs)))
        {
            // Every integer type that fits in 32 bits shares an Int32 column.
            case "Int32":
            case "SByte":
            case "Int16":
            case "Byte":
            case "UInt16":
            {
                var values = new int[rowCount];
                for (var i = 0; i < rowCount; i++)
                {
                    var value = tvqs[i].Value;
                    if (value is null)
                    {
                        // A null value gets a zero placeholder; its mask bit is already set.
                        values[i] = 0;
                    }
                    else if (TryConvert<int>(value, Convert.ToInt32, out var converted))
                    {
                        values[i] = converted;
                    }
                    else
                    {
                        // MarkNull is given the mask by ref, because it may allocate the mask here
                        // for the first time when every earlier row was Good and non-null.
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new IntColumn("Value", nulls, values);
            }
            // UInt32 and UInt64 go into a signed 64-bit column. A UInt64 above long.MaxValue
            // overflows in Convert.ToInt64 and is masked null.
            case "Int64":
            case "UInt32":
            case "UInt64":
            {
                var values = new long[rowCount];
                for (var i = 0; i < rowCount; i++)
                {
                    var value = tvqs[i].Value;
                    if (value is null)
                    {
                        values[i] = 0L;
                    }
                    else if (TryConvert<long>(value, Convert.ToInt64, out var converted))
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
                var values = new float[rowCount];
                for (var i = 0; i < rowCount; i++)
                {
                    var value = tvqs[i].Value;
                    if (value is null)
                    {
                        values[i] = 0f;
                    }
                    else if (TryConvert<float>(value, Convert.ToSingle, out var converted))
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
                var values = new bool[rowCount];
                for (var i = 0; i < rowCount; i++)
                {
                    var value = tvqs[i].Value;
                    if (value is null)
                    {
                        // The array default false is left as the placeholder; the row is already
                        // masked.
                        continue;
                    }
                    // A boxed bool is taken directly, without calling Convert.
                    if (value is bool flag)
                    {
                        values[i] = flag;
                    }
                    else if (TryConvert<bool>(value, Convert.ToBoolean, out var converted))
                    {
                        values[i] = converted;
                    }
                    else
                    {
                        MarkNull(ref nulls, rowCount, i);
                    }
                }
                return new BoolColumn("Value", nulls, values);
            }
            case "String":
            {
                var values = new string[rowCount];
                for (var i = 0; i < rowCount; i++)
                {
                    // Every value converts to text, so this branch never masks a row beyond the
                    // initial mask.
                    values[i] = tvqs[i].Value?.ToString() ?? string.Empty;
                }
                return new StringColumn("Value", nulls, values);
            }
            // Double, Decimal and any type not listed above all go into a double column. This
            // includes the Double that NormalizeDataType gives when no row declares a type.
            default:
            {
                var values = new double[rowCount];
                for (var i = 0; i < rowCount; i++)
                {
                    var value = tvqs[i].Value;
                    if (value is null)
                    {
                        values[i] = 0d;
                    }
                    else if (TryConvert<double>(value, Convert.ToDouble, out var converted))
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

    /// <summary>
    /// Runs <paramref name="convert"/>, answering <c>false</c> (and the default) when the value
    /// overflows, is badly formatted, or cannot be cast.
    /// </summary>
    private static bool TryConvert<T>(object value, Func<object, T> convert, out T result)
    {
        // Only overflow, format and cast failures are caught, so any other exception from a
        // converter still propagates.
        try
        {
            result = convert(value);
            return true;
        }
        catch (Exception ex) when (ex is OverflowException or FormatException or InvalidCastException)
        {
            result = default!;
            return false;
        }
    }

    /// <summary>Marks index <paramref name="i"/> null, allocating the mask on first use.</summary>
    private static void MarkNull(ref bool[]? nulls, int rowCount, int i)
    {
        nulls ??= new bool[rowCount];
        nulls[i] = true;
    }

    /// <summary>The first non-empty declared wire type among the rows, or <c>null</c>.</summary>
    private static string? FirstDeclaredDataType(IReadOnlyList<AvevaTvq> tvqs)
    {
        foreach (var tvq in tvqs)
        {
            if (!string.IsNullOrEmpty(tvq.DataType))
            {
                return tvq.DataType;
            }
        }
        return null;
    }

    /// <summary>
    /// The value column's initial nulls mask: every row whose value is null or whose quality
    /// is not <see cref="AvevaQuality.Good"/>. <c>null</c> when no row needs masking.
    /// </summary>
    private static bool[]? BuildNullsMask(IReadOnlyList<AvevaTvq> tvqs)
    {
        bool[]? nulls = null;
        for (var i = 0; i < tvqs.Count; i++)
        {
            // A row stays unmasked only when its value is non-null and its quality is Good; every
            // other row is masked.
            if (tvqs[i].Value is not null && tvqs[i].Quality == AvevaQuality.Good)
            {
                continue;
            }
            nulls ??= new bool[tvqs.Count];
            nulls[i] = true;
        }
        return nulls;
    }

    /// <summary>
    /// Normalizes a declared wire type for the lookup: a null or empty declared type means
    /// a TVq whose <c>vValue</c> column was SQL NULL (window-bounding synthetics, or a
    /// genuinely-NULL-valued shape a driver only signals via <c>IsDBNull</c>) - normalized to
    /// <c>Double</c>, the lookup's own default. A <c>System.</c> prefix is stripped.
    /// </summary>
    internal static string NormalizeDataType(string? dataType) =>
        string.IsNullOrEmpty(dataType) ? "Double"
        : dataType.StartsWith("System.", StringComparison.OrdinalIgnoreCase) ? dataType["System.".Length..]
        : dataType;
}
