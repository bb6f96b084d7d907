/*
 * Stages one batch of rows so that SQL Server can read it as a named source. StageBatchAsync picks
 * the path by cell count. The inline path returns SQL text that declares and fills a table
 * variable, plus a delegate that binds one parameter per cell on whatever command later runs that
 * text. The bulk path creates the temp table on the live connection and bulk-copies a DataTable
 * into it, returning only its name. ColumnType, SqlType and ClrType map each value kind in
 * parallel, so the declared columns, the parameters and the DataTable columns agree. The class
 * also reads a short server description and sorts connection failures into named checks.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Data.SqlClient;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Microsoft.SqlServer;

/// <summary>
/// Microsoft SQL Server Atlas-egress dialect. Two paths, picked by the batch size — everything
/// else (status / connection lifecycle / runner / probe) is the Bridge.Sql.Core orchestration layer.
/// </summary>
/// <remarks>
/// <b>Small batch</b> – a <see cref="TableVar"/> <c>DECLARE</c> plus a parameterised
/// <c>INSERT … VALUES</c> into the declared table, used while rows × columns stays within
/// <see cref="MaxInlineParameters"/>.
///
/// <b>Large batch</b> – a <c>#egress_batch</c> temp table is (re)created and filled with
/// <see cref="SqlBulkCopy"/>; the shared <c>{{source}}</c> expansion then reads from it.
/// </remarks>
public sealed class SqlServerEgressDialect : ISqlEgressDialect
{
    /// <inheritdoc />
    public string Name => "SQL Server";

    /// <inheritdoc />
    public DbConnection CreateConnection(string connectionString) => new SqlConnection(connectionString);

    /// <inheritdoc />
    public async Task<SqlEgressStagedBatch> StageBatchAsync(
        DbConnection connection,
        DbTransaction? transaction,
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows,
        int timeoutSeconds,
        CancellationToken ct)
    {
        // Small batch: inline DECLARE/INSERT with one parameter per cell.
        if ((long)rows.Count * columns.Count <= MaxInlineParameters)
        {
            // Reached when rows × columns is at most 2000: 100 rows of 20 columns gives 2000 and
            // stays inline, while 101 rows gives 2020 and goes to bulk copy. The long cast keeps
            // the product from overflowing int on very large counts.
            return BuildInline(columns, rows);
        }

        // Large batch: bulk-copy into #egress_batch on the same connection and transaction.
        return await StageBulkAsync((SqlConnection)connection, (SqlTransaction?)transaction, columns, rows, timeoutSeconds, ct).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SqlEgressServerDescription> DescribeServerAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT @@SERVERNAME, DB_NAME(), @@VERSION";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // A query that returns no row yields a fixed placeholder description instead of throwing.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return new SqlEgressServerDescription("SQL Server (version unavailable)", "unknown");
        }
        // @@VERSION spans several lines, so only its first line is kept, and Trim drops a trailing
        // carriage return; the result reads "server - first version line".
        var headline = reader.GetString(0) + " - " + reader.GetString(2).Split('\n')[0].Trim();
        return new SqlEgressServerDescription(headline, reader.GetString(1));
    }

    /// <inheritdoc />
    public PluginTestError? ClassifyConnectionFailure(Exception exception)
    {
        if (exception is not SqlException sql)
        {
            // Errors that are not SqlException carry no error number, so they all fall under the
            // "Server reachable" check.
            return new PluginTestError("Server reachable", exception.Message, null);
        }

        // Small SqlException.Number table; everything else falls into "Server reachable".
        return sql.Number switch {
            18452 or 18456 or 18470 => new PluginTestError("Authentication", sql.Message, null),
            916 or 4060 => new PluginTestError("Database accessible", sql.Message, null),
            _ => new PluginTestError("Server reachable", sql.Message, null)
        };
    }

    private static SqlEgressStagedBatch BuildInline(
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows)
    {
        // Column names are bracket-quoted once here and reused in the INSERT column list.
        var colList = string.Join(", ", columns.Select(c => QuoteName(c.Name)));

        var sb = new StringBuilder();
        sb.Append("DECLARE ").Append(TableVar).Append(" TABLE (")
            .Append(string.Join(", ", columns.Select(c => QuoteName(c.Name) + " " + ColumnType(c.Kind))))
            .Append(");\n");
        sb.Append("INSERT INTO ").Append(TableVar).Append(" (").Append(colList).Append(") VALUES ");
        for (var r = 0; r < rows.Count; r++)
        {
            if (r > 0)
            {
                sb.Append(", ");
            }
            sb.Append('(');
            for (var c = 0; c < columns.Count; c++)
            {
                if (c > 0)
                {
                    sb.Append(", ");
                }
                // The name encodes row and column, e.g. row 2, column 1 becomes @v2_1, which keeps
                // every name in the batch distinct.
                sb.Append("@v").Append(r).Append('_').Append(c);
            }
            sb.Append(')');
        }
        sb.Append(';');

        // The delegate captures rows and columns and must run against the command whose text is
        // this SQL; it casts to SqlCommand, so it only works with a SqlClient command.
        var applyParameters = (DbCommand command) => {
            var sqlCommand = (SqlCommand)command;
            for (var r = 0; r < rows.Count; r++)
            {
                for (var c = 0; c < columns.Count; c++)
                {
                    AddTypedParameter(sqlCommand, "@v" + r + "_" + c, columns[c], rows[r][c].Value);
                }
            }
        };

        return new SqlEgressStagedBatch(TableVar, sb.ToString(), applyParameters);
    }

    // Per-value binding: nvarchar(450)/nvarchar(max)/datetime2/float/bigint/bit with
    // null-or-DBNull handling.
    private static void AddTypedParameter(SqlCommand cmd, string name, SqlEgressColumn col, object? value)
    {
        // InstanceUri uses nvarchar(450) and other NVarChar kinds use -1, meaning nvarchar(max), matching
        // ColumnType so values are not truncated differently from the declared table.
        var parameter = cmd.Parameters.Add(name, SqlType(col.Kind));
        // Only text kinds get a size; the other types have fixed widths.
        if (parameter.SqlDbType == SqlDbType.NVarChar)
        {
            parameter.Size = col.Kind == SqlEgressValueKind.InstanceUri ? 450 : -1;
        }

        // ADO.NET represents SQL NULL as DBNull.Value, so a missing cell is stored that way.
        if (value is null || value is DBNull)
        {
            parameter.Value = DBNull.Value;
            return;
        }

        // A non-string value in a text column, such as a number, is sent as its ToString text; if
        // ToString returns null, the cell becomes NULL.
        if (parameter.SqlDbType == SqlDbType.NVarChar && value is not string)
        {
            parameter.Value = value.ToString() ?? (object)DBNull.Value;
            return;
        }

        // Other values go through unchanged, and the provider converts them to the parameter's
        // SqlDbType.
        parameter.Value = value;
    }

    private static async Task<SqlEgressStagedBatch> StageBulkAsync(
        SqlConnection conn,
        SqlTransaction? tx,
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows,
        int timeoutSeconds,
        CancellationToken ct)
    {
        // The drop-if-exists lets a later large batch on the same connection re-create the table
        // with the current columns. Every column is nullable because cells may be null.
        var createSql = "IF OBJECT_ID('tempdb..#egress_batch') IS NOT NULL DROP TABLE #egress_batch;\n" +
                        "CREATE TABLE #egress_batch (" +
                        string.Join(", ", columns.Select(c => $"{QuoteName(c.Name)} {ColumnType(c.Kind)} NULL")) + ");";

        await using (var createCmd = conn.CreateCommand())
        {
            // The command must join the caller's transaction, if there is one, so the table is
            // created inside the same unit of work as the statement that later reads it.
            createCmd.Transaction = tx;
            createCmd.CommandText = createSql;
            createCmd.CommandTimeout = timeoutSeconds;
            await createCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // TableLock takes a table-level lock for the copy, and the copy uses the same connection
        // and transaction, so it reaches the session's temp table.
        using (var table = BuildTable(columns, rows))
        using (var bulk = new SqlBulkCopy(conn, SqlBulkCopyOptions.TableLock, tx))
        {
            bulk.DestinationTableName = TempTable;
            bulk.BulkCopyTimeout = timeoutSeconds;
            foreach (var col in columns)
            {
                // Mapping by name means the copy does not depend on column position.
                bulk.ColumnMappings.Add(col.Name, col.Name);
            }
            await bulk.WriteToServerAsync(table, ct).ConfigureAwait(false);
        }
        // The temp table lives on the connection: hand back its name with no inline SQL and no
        // parameter binder.
        return new SqlEgressStagedBatch(TempTable, null, null);
    }

    // ---------------------------------------------------------------------
    // Shared helpers
    // ---------------------------------------------------------------------

    private static string QuoteName(string? name) => "[" + (name ?? string.Empty).Replace("]", "]]") + "]";

    /// <summary>
    /// Builds the in-memory source for SqlBulkCopy, with each column typed by ClrType and nullable.
    /// </summary>
    private static DataTable BuildTable(
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows)
    {
        var table = new DataTable();
        foreach (var col in columns)
        {
            table.Columns.Add(col.Name, ClrType(col.Kind)).AllowDBNull = true;
        }

        // One array is reused for every row, since Rows.Add builds a new row from its values each
        // time.
        var cells = new object[columns.Count];
        foreach (var row in rows)
        {
            for (var c = 0; c < columns.Count; c++)
            {
                var value = row[c].Value;
                if (value is null || value is DBNull)
                {
                    cells[c] = DBNull.Value;
                }
                else if (ClrType(columns[c].Kind) == typeof(string) && value is not string)
                {
                    cells[c] = value.ToString() ?? (object)DBNull.Value;
                }
                else
                {
                    cells[c] = value;
                }
            }
            table.Rows.Add(cells);
        }
        return table;
    }

    /// <summary>
    /// Declared column types for both staging paths; unknown kinds fall back to nvarchar(max).
    /// nvarchar(450) matches the parameter size set in AddTypedParameter.
    /// </summary>
    private static string ColumnType(SqlEgressValueKind kind) => kind switch {
        SqlEgressValueKind.InstanceUri => "nvarchar(450)",
        SqlEgressValueKind.Timestamp => "datetime2",
        SqlEgressValueKind.Double => "float",
        SqlEgressValueKind.Long => "bigint",
        SqlEgressValueKind.Bool => "bit",
        _ => "nvarchar(max)"
    };

    /// <summary>
    /// Must agree with ColumnType for each kind, e.g. Double is float here and Float there; unknown
    /// kinds become NVarChar.
    /// </summary>
    private static SqlDbType SqlType(SqlEgressValueKind kind) => kind switch {
        SqlEgressValueKind.InstanceUri => SqlDbType.NVarChar,
        SqlEgressValueKind.Timestamp => SqlDbType.DateTime2,
        SqlEgressValueKind.Double => SqlDbType.Float,
        SqlEgressValueKind.Long => SqlDbType.BigInt,
        SqlEgressValueKind.Bool => SqlDbType.Bit,
        _ => SqlDbType.NVarChar
    };

    /// <summary>
    /// CLR types for the DataTable columns; BuildTable uses the string result to decide when to
    /// convert values with ToString.
    /// </summary>
    private static Type ClrType(SqlEgressValueKind kind) => kind switch {
        SqlEgressValueKind.InstanceUri => typeof(string),
        SqlEgressValueKind.Timestamp => typeof(DateTime),
        SqlEgressValueKind.Double => typeof(double),
        SqlEgressValueKind.Long => typeof(long),
        SqlEgressValueKind.Bool => typeof(bool),
        _ => typeof(string)
    };

    // ---------------------------------------------------------------------
    // Constants
    // ---------------------------------------------------------------------

    private const string TableVar = "@__egress";
    /// <summary>
    /// The # prefix makes a temp table that belongs to this session, which is why it must be staged
    /// on the same connection that runs the SQL. The table variable only exists within the text
    /// that declares it.
    /// </summary>
    private const string TempTable = "#egress_batch";
    // Keeps the inline path under SQL Server's 2100 parameter ceiling per command.
    private const int MaxInlineParameters = 2000;
}
