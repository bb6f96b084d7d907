using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Client;

/// <summary>
/// One value-hub sample read out of a <see cref="ValueRowSetDto"/>.
///
/// Numeric value columns read into <see cref="Value"/>; string and Bool value columns read into
/// <see cref="StringValue"/> (Bool as True/False). A StringValue column, when the row carries one,
/// takes precedence over the text form of the value column.
/// </summary>
public sealed record AtlasSample(
    long? TimestampTicks,
    double? Value,
    string? StringValue,
    /// <summary>
    /// 192 = Good, 64 = Uncertain, 0 = Bad. Zero also means the column was absent or null.
    /// </summary>
    int Quality,
    /// <summary>
    /// True when the row carries no timestamp; <see cref="TimestampTicks"/> is then null.
    /// </summary>
    bool IsConstant = false);

/// <summary>
/// Reads a <see cref="ValueRowSetDto"/> into flat per-sample rows, one per row of the set, in
/// arrival order.
/// </summary>
public static partial class AtlasValueRows
{
    private const string TimestampField = "Timestamp";
    private const string ValueField = "Value";
    private const string StringValueField = "StringValue";
    private const string QualityField = "Quality";

    // Quality codes as carried in the column's plain Int.
    private const int QualityGood = 192;
    private const int QualityUncertain = 64;
    private const int QualityBad = 0;

    /// <summary>
    /// Flat samples for one property's stream row.
    /// </summary>
    public static IReadOnlyList<AtlasSample> Read(ValueRowSetDto dto, string? propertyUri = null)
    {
        ArgumentNullException.ThrowIfNull(dto);

        var count = dto.Rows.RowCount;
        if (count == 0)
        {
            return Array.Empty<AtlasSample>();
        }

        var columns = dto.Rows.Columns;
        var timestamp = FindColumn<DateTimeColumn>(columns, propertyUri, TimestampField);
        var value = FindValueColumn(columns, propertyUri);
        var stringValue = FindColumn<StringColumn>(columns, propertyUri, StringValueField);
        var quality = FindQualityColumn(columns, propertyUri);
        // Columns the present mask marks absent travel as zeros; read them as missing rather
        // than as data. Nulls inside a carried column stay null.
        var present = dto.Present;
        var timestampAbsent = IsAbsent(present, columns, timestamp);
        var valueAbsent = IsAbsent(present, columns, value);
        var stringAbsent = IsAbsent(present, columns, stringValue);
        var qualityAbsent = IsAbsent(present, columns, quality);
        // With no quality column at all, every sample reads as Good (192). When a quality column
        // exists but the mask marks it absent, samples read as Bad (0) instead.
        var unknownQuality = quality is null ? QualityGood : QualityBad;

        // The list holds exactly one sample per row, in row order, including rows where every
        // field is null.
        var samples = new List<AtlasSample>(count);
        for (var i = 0; i < count; i++)
        {
            // A missing, absent or null timestamp reads as 0 ticks.
            var rawTicks = timestamp is null || timestampAbsent || IsNull(timestamp.Nulls, i)
                ? 0L
                : timestamp.Ticks[i];
            var isConstant = rawTicks > 0;
            // The value column is not null-checked here. IsAbsent reports false for a null column,
            // so this relies on ReadValue's pattern switch to handle that case.
            var (doubleValue, textValue) = valueAbsent ? (null, null) : ReadValue(value!, i);
            // A non-null StringValue cell replaces the text from the value column. A numeric Value
            // is still kept in doubleValue alongside it.
            var stringOrValue = stringValue is not null && !stringAbsent && !IsNull(stringValue.Nulls, i)
                ? stringValue.Values[i]
                : textValue;
            samples.Add(new AtlasSample(
                isConstant ? rawTicks : null,
                doubleValue,
                stringOrValue,
                qualityAbsent ? QualityBad : ReadQuality(quality, i, unknownQuality),
                !isConstant));
        }

        return samples;
    }

    // A column the server omitted travels as zeros and the present mask marks it absent.
    // Without a mask, or without the column, nothing counts as absent.
    private static bool IsAbsent(bool[]? present, Column[] columns, Column? column)
    {
        if (present is null || column is null)
        {
            return false;
        }

        var index = Array.IndexOf(columns, column);
        // An index past the end of the mask also counts as absent. Example: with 4 columns and a
        // 3-entry mask, column 3 is absent. A column that is not in the array is not absent.
        return index >= 0 && (index >= present.Length || !present[index]);
    }

    /// <summary>
    /// Numeric "Value" resolution: the dotted "{propertyUri}.Value" name wins, then the bare
    /// property name, then any column named "Value" or ending in ".Value".
    /// </summary>
    private static Column? FindValueColumn(Column[] columns, string? propertyUri)
    {
        if (propertyUri is not null)
        {
            // Names are matched ordinally and case-sensitively. For property "p", "p.Value" is
            // chosen before a column named just "p".
            var dotted = Find(columns, propertyUri + ".Value");
            if (dotted is not null)
            {
                return dotted;
            }

            var plain = Find(columns, propertyUri);
            if (plain is not null)
            {
                return plain;
            }
        }

        // This fallback returns the first match in column order. In a row set holding several
        // properties, that can be a different property's Value column.
        return FindByTrailingField(columns, ValueField);
    }

    private static Column? FindQualityColumn(Column[] columns, string? propertyUri)
    {
        if (propertyUri is not null)
        {
            // Quality has no bare-property fallback because a column named just propertyUri is
            // taken as the value.
            var dotted = Find(columns, propertyUri + ".Quality");
            if (dotted is not null)
            {
                return dotted;
            }
        }

        return FindByTrailingField(columns, QualityField);
    }

    /// <summary>
    /// Typed column for one field: the dotted "{propertyUri}.{field}" name wins, then any column
    /// named <paramref name="field"/> or ending in ".{field}". A column of another type is passed over.
    /// </summary>
    private static T? FindColumn<T>(Column[] columns, string? propertyUri, string field) where T : Column
    {
        if (propertyUri is not null && Find(columns, propertyUri + "." + field) is T dotted)
        {
            return dotted;
        }

        foreach (var column in columns)
        {
            var name = ColumnName(column);
            if (column is T typed && (name == field || name.EndsWith("." + field, StringComparison.Ordinal)))
            {
                return typed;
            }
        }

        return null;
    }

    private static Column? Find(Column[] columns, string name)
    {
        foreach (var column in columns)
        {
            if (string.Equals(ColumnName(column), name, StringComparison.Ordinal))
            {
                return column;
            }
        }

        return null;
    }

    private static Column? FindByTrailingField(Column[] columns, string field)
    {
        foreach (var column in columns)
        {
            var name = ColumnName(column);
            // A bare "Value" and any "x.Value" both match. Example: "a.b.Value" matches, but
            // "aValue" does not.
            if (name == field || name.EndsWith("." + field, StringComparison.Ordinal))
            {
                return column;
            }
        }

        return null;
    }

    // Each concrete column type declares its own Name, so reading it polymorphically needs a switch.
    private static string ColumnName(Column column) => column switch
    {
        DoubleColumn c => c.Name,
        LongColumn c => c.Name,
        StringColumn c => c.Name,
        BoolColumn c => c.Name,
        DateTimeColumn c => c.Name,
        FloatColumn c => c.Name,
        IntColumn c => c.Name,
        _ => string.Empty
    };

    /// <summary>
    /// Numeric columns fill only Double, while string and Bool columns fill only String. A null
    /// cell or an unlisted column type gives (null, null).
    /// </summary>
    private static (double? Double, string? String) ReadValue(Column column, int i) => column switch
    {
        DoubleColumn c when !IsNull(c.Nulls, i) => (c.Values[i], null),
        FloatColumn c when !IsNull(c.Nulls, i) => (c.Values[i], null),
        IntColumn c when !IsNull(c.Nulls, i) => (c.Values[i], null),
        LongColumn c when !IsNull(c.Nulls, i) => (c.Values[i], null),
        StringColumn c when !IsNull(c.Nulls, i) => (null, c.Values[i]),
        BoolColumn c when !IsNull(c.Nulls, i) => (null, c.Values[i] ? bool.TrueString : bool.FalseString),
        _ => (null, null)
    };

    // Int, Long, Double and Float columns carry the number; string columns carry it as text or
    // as Good/Uncertain/Bad. A missing column reads as the caller's absentDefault, a null cell
    // as Bad.
    private static int ReadQuality(Column? column, int i, int absentDefault) => column switch
    {
        null => absentDefault,
        IntColumn c when !IsNull(c.Nulls, i) => c.Values[i],
        LongColumn c when !IsNull(c.Nulls, i) => (int)c.Values[i],
        DoubleColumn c when !IsNull(c.Nulls, i) => (int)c.Values[i],
        FloatColumn c when !IsNull(c.Nulls, i) => (int)c.Values[i],
        StringColumn c when !IsNull(c.Nulls, i) => CoerceQualityString(c.Values[i]),
        _ => QualityBad
    };

    /// <summary>
    /// Whitespace is trimmed before matching. An integer string is returned as-is, without a range
    /// check. Example: " 64 " gives 64 and "7" gives 7. The words Good, Uncertain and Bad are
    /// matched case-insensitively, and any other text is Bad.
    /// </summary>
    private static int CoerceQualityString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return QualityBad;
        }

        var trimmed = raw.Trim();
        if (int.TryParse(trimmed, out var value))
        {
            return value;
        }

        if (trimmed.Equals("Good", StringComparison.OrdinalIgnoreCase))
        {
            return QualityGood;
        }

        if (trimmed.Equals("Uncertain", StringComparison.OrdinalIgnoreCase))
        {
            return QualityUncertain;
        }

        if (trimmed.Equals("Bad", StringComparison.OrdinalIgnoreCase))
        {
            return QualityBad;
        }

        return QualityBad;
    }

    /// <summary>
    /// A null mask means the column has no nulls. A non-null mask is indexed directly, so it must
    /// have at least RowCount entries.
    /// </summary>
    private static bool IsNull(bool[]? nulls, int i) => nulls is not null && nulls[i];
}
