/*
 * Stages a batch of rows into a session-local PostgreSQL temp table so operator SQL can read it,
 * and also creates connections, describes the server and classifies connection failures.
 * StageBatchAsync drops any leftover table and creates one with a column per SqlEgressColumn,
 * typed by ColumnType. It then streams every row through binary COPY, with WriteCellAsync
 * converting each cell to the wire type for its column kind. The caller must open the connection
 * and begin the transaction first, since the create command is enlisted in that transaction.
 * Because of ON COMMIT DROP, readers of the table must run before commit.
 */
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;
using Selravo.Bridge.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.PGDG.PostgreSql;

/// <summary>
/// PostgreSQL implementation of <see cref="ISqlEgressDialect"/> (Npgsql): temp
/// table created ON COMMIT DROP, staged with the binary COPY protocol inside
/// the batch transaction.
/// </summary>
public sealed class PostgreSqlEgressDialect : ISqlEgressDialect
{
    /// <summary>
    /// One fixed name means each session holds at most one staged batch, and a second
    /// StageBatchAsync on the same connection replaces the first batch's table through the DROP.
    /// </summary>
    private const string TempTable = "egress_batch";

    public string Name => "PostgreSQL";

    public DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    public async Task<SqlEgressStagedBatch> StageBatchAsync(
        DbConnection connection, DbTransaction transaction,
        IReadOnlyList<SqlEgressColumn> columns, IReadOnlyList<IReadOnlyList<SqlParam>> rows,
        int timeoutSeconds, CancellationToken ct)
    {
        // The cast throws InvalidCastException for any connection not built by CreateConnection.
        var conn = (NpgsqlConnection)connection;

        // The temp table lives until commit (ON COMMIT DROP): atomic with the
        // batch, invisible to other sessions, reaped automatically. A same-named
        // table left over in this pooled session is dropped first.
        var table = "CREATE TEMP TABLE " + TempTable + " ("
            + string.Join(", ", columns.Select(c => Quote(c.Name) + " " + ColumnType(c.Kind) + " NULL")) + ") ON COMMIT DROP;";
        await using (NpgsqlCommand create = conn.CreateCommand())
        {
            create.Transaction = (NpgsqlTransaction)transaction;
            create.CommandText = "DROP TABLE IF EXISTS " + TempTable + ";\n" + table;
            create.CommandTimeout = timeoutSeconds;
            await create.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        // Names are quoted exactly as in the CREATE, so the COPY list matches case-sensitively;
        // for example a"b becomes "a""b".
        var colList = string.Join(", ", columns.Select(c => Quote(c.Name)));
        NpgsqlBinaryImporter writer = await conn.BeginBinaryImportAsync(
            "COPY " + TempTable + " (" + colList + ") FROM STDIN (FORMAT BINARY)", ct).ConfigureAwait(false);
        await using (writer)
        {
            foreach (IReadOnlyList<SqlParam> row in rows)
            {
                await writer.StartRowAsync(ct).ConfigureAwait(false);
                // Cells are paired by position, so row[i] must belong to columns[i]; any params
                // past columns.Count are never written.
                for (var i = 0; i < columns.Count; i++)
                {
                    await WriteCellAsync(writer, columns[i].Kind, row[i].Value, ct).ConfigureAwait(false);
                }
            }
            // Rows become visible only once CompleteAsync returns; disposing the importer without
            // it cancels the import.
            await writer.CompleteAsync(ct).ConfigureAwait(false);
        }

        // The caller refers to the staged rows by this table name.
        return new SqlEgressStagedBatch(TempTable);
    }

    public async Task<SqlEgressServerDescription> DescribeServerAsync(DbConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT version(), current_database()";
        await using DbDataReader reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        // If the query yields no row, placeholder values are returned instead of throwing.
        return await reader.ReadAsync(ct).ConfigureAwait(false)
            ? new SqlEgressServerDescription(reader.GetString(0), reader.GetString(1))
            : new SqlEgressServerDescription("PostgreSQL (version unavailable)", "unknown");
    }

    /// <summary>
    /// Maps a failure to the test step that failed: SQLSTATE 28000 or 28P01 (authorization or
    /// password rejected) gives Authentication, and 3D000 (database does not exist) gives Database
    /// accessible; any other server error, or an exception without SQLSTATE, gives Server
    /// reachable.
    /// </summary>
    public PluginTestError ClassifyConnectionFailure(Exception exception) => exception switch
    {
        PostgresException pg when pg.SqlState is "28000" or "28P01"
            => new PluginTestError("Authentication", pg.MessageText),
        PostgresException pg when pg.SqlState == "3D000"
            => new PluginTestError("Database accessible", pg.MessageText),
        PostgresException pg => new PluginTestError("Server reachable", pg.MessageText),
        // no SQLSTATE → connect / timeout class
        _ => new PluginTestError("Server reachable", exception.Message),
    };

    private static async Task WriteCellAsync(NpgsqlBinaryImporter writer, SqlEgressValueKind kind,
        object? value, CancellationToken ct)
    {
        // Both null and DBNull become SQL NULL before the kind is checked, so the conversions
        // below never receive null.
        if (value is null or DBNull)
        {
            await writer.WriteNullAsync(ct).ConfigureAwait(false);
            return;
        }
        switch (kind)
        {
            case SqlEgressValueKind.InstanceUri:
            case SqlEgressValueKind.String:
                // A non-string value is written via ToString(), and a null from ToString() becomes
                // an empty string.
                await writer.WriteAsync(value as string ?? value.ToString() ?? string.Empty,
                    NpgsqlDbType.Text, ct).ConfigureAwait(false);
                break;
            // A DateTime keeps its clock time and is only relabelled UTC (10:00 Local stays 10:00
            // UTC). A DateTimeOffset of 10:00+02:00 is shifted to 08:00 UTC.
            case SqlEgressValueKind.Timestamp:
                // timestamptz expects a Utc-kind DateTime.
                DateTime epoch = value switch
                {
                    DateTime d => DateTime.SpecifyKind(d, DateTimeKind.Utc),
                    DateTimeOffset o => o.UtcDateTime,
                    _ => DateTime.SpecifyKind(Convert.ToDateTime(value), DateTimeKind.Utc),
                };
                await writer.WriteAsync(epoch, NpgsqlDbType.TimestampTz, ct).ConfigureAwait(false);
                break;
            case SqlEgressValueKind.Double:
                // A value that Convert cannot turn into the target type throws here, which aborts
                // the whole COPY.
                await writer.WriteAsync(Convert.ToDouble(value), NpgsqlDbType.Double, ct).ConfigureAwait(false);
                break;
            case SqlEgressValueKind.Long:
                await writer.WriteAsync(Convert.ToInt64(value), NpgsqlDbType.Bigint, ct).ConfigureAwait(false);
                break;
            case SqlEgressValueKind.Bool:
                await writer.WriteAsync(Convert.ToBoolean(value), NpgsqlDbType.Boolean, ct).ConfigureAwait(false);
                break;
            // Unknown kinds are sent as text, which matches the text fallback in ColumnType.
            default:
                await writer.WriteAsync(value.ToString() ?? string.Empty, NpgsqlDbType.Text, ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// InstanceUri gets a bounded varchar(450), while String gets unbounded text; both are written
    /// as Text in WriteCellAsync.
    /// </summary>
    private static string ColumnType(SqlEgressValueKind kind) => kind switch
    {
        SqlEgressValueKind.InstanceUri => "varchar(450)",
        SqlEgressValueKind.Timestamp => "timestamptz",
        SqlEgressValueKind.Double => "double precision",
        SqlEgressValueKind.Long => "bigint",
        SqlEgressValueKind.Bool => "boolean",
        SqlEgressValueKind.String => "text",
        _ => "text",
    };

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
