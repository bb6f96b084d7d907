using System.Data;
using System.Data.Common;

using MySqlConnector;

using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Oracle.MySql;

/// <summary>The MySQL/MariaDB seam of the shared SQL-egress instance engine.
/// <para>
/// <c>{{source}}</c> is a TEMPORARY table - session-scoped and never user data,
/// filled by a <c>MySqlBulkCopy</c> (<c>LOAD DATA LOCAL INFILE</c>) - so operator
/// SQL stays declarative while every batch travels as real, value-bound columns.
/// </para>
/// </summary>
public sealed class MySqlEgressDialect : ISqlEgressDialect
{
    /// <summary>Fixed, internal temp-table identifier - never operator-influenced.</summary>
    private const string TempTable = "egress_batch";

    public string Name => "MySQL";

    public DbConnection CreateConnection(string connectionString)
    {
        MySqlConnectionStringBuilder builder = new(connectionString);
        // The check reads the parsed builder, so the flag is honoured however its key is spelled
        // or cased in the string.
        if (!builder.AllowLoadLocalInfile)
        {
            // MySqlBulkCopy stages its source through LOAD DATA LOCAL INFILE,
            // which the driver only permits when the client opts in.
            throw new InvalidOperationException(
                "MySQL egress requires 'AllowLoadLocalInfile=true' in the connection string: " +
                "the batch source is staged with LOAD DATA LOCAL INFILE. The server must also " +
                "have local_infile=ON.");
        }
        // The connection is built from the original string rather than the builder, so the
        // operator's text reaches the driver as written.
        return new MySqlConnection(connectionString);
    }

    public async Task<SqlEgressStagedBatch> StageBatchAsync(
        DbConnection connection,
        DbTransaction transaction,
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows,
        int timeoutSeconds,
        CancellationToken ct)
    {
        // These casts assume the engine passes back the connection created above and a transaction
        // on it; any other provider type fails here.
        MySqlConnection conn = (MySqlConnection)connection;
        MySqlTransaction tx = (MySqlTransaction)transaction;

        // Recreate each batch so no rows from a previous batch remain in the source.
        string create =
            $"DROP TEMPORARY TABLE IF EXISTS {Quote(TempTable)};\n" +
            $"CREATE TEMPORARY TABLE {Quote(TempTable)} (" +
            string.Join(", ", columns.Select(c => Quote(c.Name) + " " + ColumnType(c.Kind) + " NULL")) +
            ");";
        // The DROP and CREATE run as one command text holding two statements, inside the batch
        // transaction.
        await using (MySqlCommand createCommand = conn.CreateCommand())
        {
            createCommand.Transaction = tx;
            createCommand.CommandText = create;
            createCommand.CommandTimeout = timeoutSeconds;
            await createCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        MySqlBulkCopy bulk = new(conn, tx)
        {
            DestinationTableName = Quote(TempTable),
            BulkCopyTimeout = timeoutSeconds,
        };
        // Mapping by ordinal relies on BuildTable adding its columns in the same order as the
        // columns list.
        for (int i = 0; i < columns.Count; i++)
        {
            // Positional mapping: source ordinal i feeds the staging column of
            // the same name.
            bulk.ColumnMappings.Add(new MySqlBulkCopyColumnMapping(i, columns[i].Name, null));
        }

        using DataTable table = BuildTable(columns, rows);
        // An empty rows list still recreates the table, so the batch source is present but empty.
        MySqlBulkCopyResult result = await bulk.WriteToServerAsync(table, ct).ConfigureAwait(false);
        // Only the first five warning messages go into the error text; the count reports the full
        // total.
        if (result.Warnings.Count > 0)
        {
            // LOAD DATA coerces rather than failing, so any warning means a value
            // was altered; refuse the batch instead of storing it.
            throw new InvalidOperationException(
                $"MySQL bulk copy into the batch source reported {result.Warnings.Count} warning(s), " +
                $"which means at least one value was rejected or coerced: " +
                string.Join("; ", result.Warnings.Take(5).Select(w => w.Message)));
        }

        // No disposer: a temporary table is session-scoped and is replaced by
        // the next batch's DROP + CREATE.
        return new SqlEgressStagedBatch(Quote(TempTable), null, null);
    }

    public async Task<SqlEgressServerDescription> DescribeServerAsync(
        DbConnection connection,
        CancellationToken ct)
    {
        await using DbCommand cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT VERSION(), DATABASE()";
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // Reads only the first row. A connection with no default database returns NULL for
        // DATABASE(), shown as "none".
        return await reader.ReadAsync(ct).ConfigureAwait(false)
            ? new SqlEgressServerDescription(
                "MySQL " + reader.GetString(0),
                reader.IsDBNull(1) ? "none" : reader.GetString(1))
            : new SqlEgressServerDescription("MySQL (version unavailable)", "unknown");
    }

    /// <summary>
    /// Errors that are not MySqlException, and MySQL codes not listed below, all fall back to the
    /// reachability check.
    /// </summary>
    public PluginTestError? ClassifyConnectionFailure(Exception exception)
    {
        // Classify the numeric code - the message text is localised server-side
        // and says nothing useful.
        if (exception is MySqlException mySql)
        {
            switch (mySql.ErrorCode)
            {
                case MySqlErrorCode.AccessDenied:
                    return new PluginTestError("Authentication", mySql.Message);
                case MySqlErrorCode.DatabaseAccessDenied:
                case MySqlErrorCode.UnknownDatabase:
                    return new PluginTestError("Database accessible", mySql.Message);
            }
        }
        return new PluginTestError("Server reachable", exception.Message);
    }

    private static DataTable BuildTable(
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows)
    {
        DataTable table = new();
        foreach (SqlEgressColumn column in columns)
        {
            table.Columns.Add(column.Name, ClrType(column.Kind)).AllowDBNull = true;
        }
        // One buffer is reused for every row; Rows.Add copies the values, so the next row's writes
        // do not change rows already added.
        object[] values = new object[columns.Count];
        foreach (IReadOnlyList<SqlParam> row in rows)
        {
            for (int i = 0; i < columns.Count; i++)
            {
                // Each row must hold at least columns.Count values in column order; a shorter row
                // throws here.
                object? value = row[i].Value;
                // Null and DBNull both become DBNull, so NULL reaches the nullable staging column
                // without being coerced.
                values[i] = value is null or DBNull ? DBNull.Value : Coerce(columns[i].Kind, value);
            }
            table.Rows.Add(values);
        }
        return table;
    }

    /// <summary>Normalises the hub value to the CLR type of its staging column.</summary>
    private static object Coerce(SqlEgressValueKind kind, object value) => kind switch
    {
        SqlEgressValueKind.InstanceUri => value as string ?? value.ToString() ?? string.Empty,
        // DATETIME keeps no zone: UTC, normalised here.
        SqlEgressValueKind.Timestamp => (value is DateTime dt
                ? dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt
                : value is DateTimeOffset dto ? dto.UtcDateTime : Convert.ToDateTime(value)),
        SqlEgressValueKind.Double => Convert.ToDouble(value),
        SqlEgressValueKind.Long => Convert.ToInt64(value),
        SqlEgressValueKind.Bool => Convert.ToBoolean(value),
        _ => value.ToString() ?? string.Empty,
    };

    /// <summary>
    /// Must stay in step with Coerce and ColumnType: an unknown kind becomes string here, ToString
    /// there, and longtext in SQL.
    /// </summary>
    private static Type ClrType(SqlEgressValueKind kind) => kind switch
    {
        SqlEgressValueKind.Timestamp => typeof(DateTime),
        SqlEgressValueKind.Double => typeof(double),
        SqlEgressValueKind.Long => typeof(long),
        SqlEgressValueKind.Bool => typeof(bool),
        _ => typeof(string),
    };

    /// <summary>MySQL type per surface.</summary>
    private static string ColumnType(SqlEgressValueKind kind) => kind switch
    {
        SqlEgressValueKind.InstanceUri => "varchar(450)",
        SqlEgressValueKind.Timestamp => "datetime(6)",
        SqlEgressValueKind.Double => "double",
        SqlEgressValueKind.Long => "bigint",
        SqlEgressValueKind.Bool => "tinyint(1)",
        _ => "longtext",
    };

    /// <summary>Quotes an identifier, doubling any embedded backtick.</summary>
    private static string Quote(string identifier) =>
        "`" + identifier.Replace("`", "``") + "`";
}
