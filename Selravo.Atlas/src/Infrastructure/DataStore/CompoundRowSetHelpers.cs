/*
 * Provides column-type dispatch helpers for compound rowsets: reading a column's name, reading one
 * cell as text, testing a cell's null flag, and copying a column down to selected rows. Each
 * public method switches over the same seven column types and throws InvalidOperationException for
 * any other, so a new column type needs every switch extended. The null mask is optional and may
 * be shorter than the values. A missing mask, or a row past its end, counts as not null both when
 * reading and when projecting.
 */
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.DataStore;

internal static class CompoundRowSetHelpers
{
    /// <summary>
    /// Column types outside the switch throw instead of yielding a placeholder name.
    /// </summary>
    public static string GetColumnName(Column col) =>
        col switch
        {
            DoubleColumn c => c.Name,
            LongColumn c => c.Name,
            StringColumn c => c.Name,
            BoolColumn c => c.Name,
            DateTimeColumn c => c.Name,
            FloatColumn c => c.Name,
            IntColumn c => c.Name,
            _ => throw new System.InvalidOperationException($"Unhandled column type: {col.GetType().Name}"),
        };

    /// <summary>
    /// Returns null only when the mask marks the row. Otherwise numbers are formatted with the
    /// invariant culture so output does not depend on the server locale; for example, the double
    /// 1.5 becomes "1.5" and never "1,5".
    /// </summary>
    public static string? ReadCellAsString(Column col, int row)
    {
        if (IsNullAt(col, row)) return null;
        // Booleans become lowercase true or false. DateTime ticks are read as UTC and written in
        // the round-trip "o" format, which ends in Z.
        return col switch
        {
            StringColumn c => c.Values[row],
            DoubleColumn c => c.Values[row].ToString(System.Globalization.CultureInfo.InvariantCulture),
            LongColumn c => c.Values[row].ToString(System.Globalization.CultureInfo.InvariantCulture),
            IntColumn c => c.Values[row].ToString(System.Globalization.CultureInfo.InvariantCulture),
            FloatColumn c => c.Values[row].ToString(System.Globalization.CultureInfo.InvariantCulture),
            BoolColumn c => c.Values[row] ? "true" : "false",
            DateTimeColumn c => new System.DateTime(c.Ticks[row], System.DateTimeKind.Utc)
                .ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            _ => throw new System.InvalidOperationException($"Unhandled column type: {col.GetType().Name}"),
        };
    }

    /// <summary>
    /// Because of the row-bound check, a mask shorter than the column treats its trailing rows as
    /// present. Rows past the values array are not checked here.
    /// </summary>
    public static bool IsNullAt(Column col, int row) =>
        col switch
        {
            DoubleColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            LongColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            StringColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            BoolColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            DateTimeColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            FloatColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            IntColumn c => c.Nulls is not null && row < c.Nulls.Length && c.Nulls[row],
            _ => throw new System.InvalidOperationException($"Unhandled column type: {col.GetType().Name}"),
        };

    // Project a column to a subset of its rows by index, preserving type and null mask.
    public static Column ProjectColumn(Column col, int[] survivingRowIndices) =>
        col switch
        {
            DoubleColumn c => ProjectDouble(c, survivingRowIndices),
            LongColumn c => ProjectLong(c, survivingRowIndices),
            StringColumn c => ProjectString(c, survivingRowIndices),
            BoolColumn c => ProjectBool(c, survivingRowIndices),
            DateTimeColumn c => ProjectDateTime(c, survivingRowIndices),
            FloatColumn c => ProjectFloat(c, survivingRowIndices),
            IntColumn c => ProjectInt(c, survivingRowIndices),
            _ => throw new System.InvalidOperationException($"Unhandled column type: {col.GetType().Name}"),
        };

    /// <summary>
    /// The result has indices.Length rows in the given order, so indices may repeat or reorder
    /// rows. An index outside Values throws IndexOutOfRangeException. The same loop shape is
    /// repeated for each column type below.
    /// </summary>
    private static DoubleColumn ProjectDouble(DoubleColumn col, int[] indices)
    {
        var values = new double[indices.Length];
        // A mask is allocated only when the source has one, so a column without nulls stays
        // mask-free after projection.
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Values[src];
            // Source rows beyond a short mask become explicit false entries, so the projected mask
            // always matches the projected length. For example, indices [3,0] over a mask of
            // length 2 give [false, mask[0]].
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new DoubleColumn(col.Name, nulls, values);
    }

    private static LongColumn ProjectLong(LongColumn col, int[] indices)
    {
        var values = new long[indices.Length];
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Values[src];
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new LongColumn(col.Name, nulls, values);
    }

    private static StringColumn ProjectString(StringColumn col, int[] indices)
    {
        var values = new string[indices.Length];
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Values[src];
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new StringColumn(col.Name, nulls, values);
    }

    private static BoolColumn ProjectBool(BoolColumn col, int[] indices)
    {
        var values = new bool[indices.Length];
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Values[src];
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new BoolColumn(col.Name, nulls, values);
    }

    private static DateTimeColumn ProjectDateTime(DateTimeColumn col, int[] indices)
    {
        // DateTime columns hold raw ticks, so this projection copies longs from Ticks instead of
        // from Values.
        var values = new long[indices.Length];
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Ticks[src];
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new DateTimeColumn(col.Name, nulls, values);
    }

    private static FloatColumn ProjectFloat(FloatColumn col, int[] indices)
    {
        var values = new float[indices.Length];
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Values[src];
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new FloatColumn(col.Name, nulls, values);
    }

    private static IntColumn ProjectInt(IntColumn col, int[] indices)
    {
        var values = new int[indices.Length];
        bool[]? nulls = col.Nulls is null ? null : new bool[indices.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            var src = indices[i];
            values[i] = col.Values[src];
            if (nulls is not null) nulls[i] = src < col.Nulls!.Length && col.Nulls![src];
        }
        return new IntColumn(col.Name, nulls, values);
    }
}
