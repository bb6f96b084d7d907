/*
 * Turns an open DbDataReader result into a CompoundRowSet of typed columns. Build first captures
 * each field's name and reported CLR type, then buffers every row as an object array with DBNull
 * mapped to null. Next it calls BuildColumn once per field over the buffered rows. BuildColumn
 * picks a column kind from the reported field type and widens or converts each value into it. Any
 * field type without a matching branch becomes a string column. The whole result is held in memory
 * before any column exists.
 */
using System.Data.Common;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Drains an open <see cref="DbDataReader"/> into a columnar <see cref="CompoundRowSet"/>.
/// Strongly-typed primitive columns are materialised into Atlas's
/// primitive column types where the source SQL type maps cleanly; everything else degrades to
/// <see cref="StringColumn"/> via <c>Convert.ToString</c>.
/// </summary>
internal static class SqlReaderToColumns
{
    /// <summary>
    /// Reads the reader to its end but does not close it. An empty result gives rowCount 0 with
    /// zero-length columns that still carry their names.
    /// </summary>
    public static CompoundRowSet Build(DbDataReader reader, CancellationToken cancellationToken)
    {
        var fieldCount = reader.FieldCount;
        var names = new string[fieldCount];
        var fieldTypes = new Type[fieldCount];
        for (var i = 0; i < fieldCount; i++)
        {
            names[i] = reader.GetName(i);
            // Column choice depends on this schema type, not on the runtime type of individual
            // values.
            fieldTypes[i] = reader.GetFieldType(i);
        }

        // Rows are staged in one pass over the reader; each column is then built from the staged rows.
        var values = new List<object?[]>();
        while (reader.Read())
        {
            // Cancellation is checked once per row before the row is staged, so a cancelled read
            // throws and discards the staged rows.
            cancellationToken.ThrowIfCancellationRequested();
            var row = new object?[fieldCount];
            // DBNull becomes null here, which is what the `is null` checks in BuildColumn rely on.
            for (var col = 0; col < fieldCount; col++) row[col] = reader.IsDBNull(col) ? null : reader.GetValue(col);
            values.Add(row);
        }
        var rowCount = values.Count;

        var columns = new Column[fieldCount];
        for (var col = 0; col < fieldCount; col++)
            columns[col] = BuildColumn(names[col], fieldTypes[col], values, col, rowCount);

        return new CompoundRowSet(rowCount, columns);
    }

    /// <summary>
    /// The nulls mask is allocated only when the first null is met, so a column without nulls
    /// passes null. Null slots hold the element default: 0, false or an empty string.
    /// </summary>
    private static Column BuildColumn(string name, Type fieldType, List<object?[]> rows, int colIdx, int rowCount)
    {
        // Fast paths for the common primitive cases, materialised directly from the column.
        bool[]? nulls = null;
        // Integer types of 16 bits or fewer fit in int without loss.
        if (fieldType == typeof(int) || fieldType == typeof(short) || fieldType == typeof(sbyte) || fieldType == typeof(byte) || fieldType == typeof(ushort))
        {
            var arr = new int[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                arr[i] = Convert.ToInt32(rows[i][colIdx]);
            }
            return new IntColumn(name, nulls, arr);
        }
        // uint goes to long because values above int.MaxValue, such as 4000000000, would overflow
        // Int32.
        if (fieldType == typeof(long) || fieldType == typeof(uint))
        {
            var arr = new long[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                arr[i] = Convert.ToInt64(rows[i][colIdx]);
            }
            return new LongColumn(name, nulls, arr);
        }
        if (fieldType == typeof(float))
        {
            var arr = new float[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                arr[i] = Convert.ToSingle(rows[i][colIdx]);
            }
            return new FloatColumn(name, nulls, arr);
        }
        // Decimal is narrowed to double, which keeps only about 15 to 17 significant digits.
        if (fieldType == typeof(double) || fieldType == typeof(decimal))
        {
            var arr = new double[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                arr[i] = Convert.ToDouble(rows[i][colIdx]);
            }
            return new DoubleColumn(name, nulls, arr);
        }
        if (fieldType == typeof(bool))
        {
            var arr = new bool[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                arr[i] = Convert.ToBoolean(rows[i][colIdx]);
            }
            return new BoolColumn(name, nulls, arr);
        }
        // A DateTime with Unspecified kind keeps its clock reading and is relabelled as UTC. A
        // Local value is shifted by the machine's UTC offset. Only the ticks are stored.
        if (fieldType == typeof(DateTime))
        {
            var arr = new long[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                var dt = (DateTime)rows[i][colIdx]!;
                var utc = dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime();
                arr[i] = utc.Ticks;
            }
            return new DateTimeColumn(name, nulls, arr);
        }
        if (fieldType == typeof(DateTimeOffset))
        {
            var arr = new long[rowCount];
            for (var i = 0; i < rowCount; i++)
            {
                if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; arr[i] = default; continue; }
                // UtcTicks drops the offset, so these values share DateTimeColumn's UTC-tick
                // encoding with DateTime fields.
                arr[i] = ((DateTimeOffset)rows[i][colIdx]!).UtcTicks;
            }
            return new DateTimeColumn(name, nulls, arr);
        }

        // Fallback: stringify any type the consumer (reducer / formatter) can still parse.
        var strArr = new string[rowCount];
        for (var i = 0; i < rowCount; i++)
        {
            if (rows[i][colIdx] is null) { (nulls ??= new bool[rowCount])[i] = true; strArr[i] = string.Empty; continue; }
            // Convert.ToString formats numbers and similar values with the current culture.
            strArr[i] = Convert.ToString(rows[i][colIdx]) ?? string.Empty;
        }
        return new StringColumn(name, nulls, strArr);
    }
}
