using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// The provider-agnostic write execution. It opens a connection and, when the SQL template carries the source token,
/// stages the rows into the dialect's temp object. The statement then runs on the same connection and inside one
/// transaction, and the transaction is committed. On any failure the transaction is rolled back (best-effort) and the
/// error is rethrown.
/// </summary>
public sealed class SqlEgressExecutor : ISqlEgressExecutor
{
    /// <summary>The token a per-provider SQL template writes where the staged batch's object goes; the executor swaps it.</summary>
    public const string SourceToken = "{{source}}";

    private readonly ISqlEgressDialect _dialect;
    private readonly ILogger? _log;
    public SqlEgressExecutor(ISqlEgressDialect dialect, ILogger? log = null)
    {
        _dialect = dialect;
        _log = log;
    }

    /// <summary>
    /// Execute one batched command. The rows are staged into the dialect's temp object on the same connection, the
    /// source token is replaced with the staged object's identifier, and the dialect's parameters are bound. The command
    /// then runs with the given timeout and the transaction is committed.
    /// </summary>
    public async Task ExecuteBatchAsync(
        string connectionString, TimeSpan commandTimeout, string sql,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows, CancellationToken ct)
    {
        // This returns before any connection is opened; BuildColumns also needs at least one row
        // because it reads rows[0].
        if (rows.Count == 0) return;
        var columns = BuildColumns(rows);
        var staged = sql.Contains(SourceToken, StringComparison.Ordinal);
        // The cast truncates toward zero: 2.9 s becomes 2, and any timeout under one second
        // becomes 0.
        var timeoutSecs = (int)commandTimeout.TotalSeconds;
        // Per-batch wall-clock timing, measured only when Debug logging is enabled.
        var measure = _log?.IsEnabled(LogLevel.Debug) ?? false;
        var wall = measure ? Stopwatch.StartNew() : null;
        await using var conn = _dialect.CreateConnection(connectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            var sqlText = sql;
            // The default has no callback, so without the token the SQL runs as given with no
            // parameters bound.
            var parameters = default(SqlEgressStagedBatch);
            if (staged)
            {
                parameters = await _dialect.StageBatchAsync(conn, tx, columns, rows, timeoutSecs, ct).ConfigureAwait(false);
                sqlText = sql.Replace(SourceToken, parameters.SourceIdentifier, StringComparison.Ordinal);
                if (parameters.Prelude is { Length: > 0 } prelude)
                {
                    // The prelude and the statement go out as one command text, prelude first.
                    sqlText = parameters.Prelude + "\n" + sqlText;
                }
            }
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sqlText;
            cmd.CommandTimeout = timeoutSecs;
            parameters.BindParameters?.Invoke(cmd);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            if (measure && wall is not null)
            {
                _log!.LogDebug(
                    "egress-perf: dialect={Dialect} staged={Staged} rows={Rows} cols={Cols} wallMs={Wall}",
                    _dialect.Name, staged, rows.Count, columns.Count, wall.ElapsedMilliseconds);
            }
        }
        catch
        {
            // CancellationToken.None keeps a cancelled ct from skipping the rollback; a rollback
            // error is swallowed so the original exception is the one that propagates.
            try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { /* best-effort */ }
            throw;
        }
    }

    /// <summary>
    /// Logical columns and kinds from the first row's params: names are the param names without a leading '@';
    /// well-known names get fixed kinds, and the other kinds come from the first non-null value across the rows.
    /// </summary>
    public static IReadOnlyList<SqlEgressColumn> BuildColumns(IReadOnlyList<IReadOnlyList<SqlParam>> rows)
    {
        // Names, order and count come from the first row only. InferKind reads row[index] in every
        // row, so all rows must list their params in the same positions.
        var first = rows[0];
        var columns = new List<SqlEgressColumn>(first.Count);
        for (var i = 0; i < first.Count; i++)
        {
            var name = first[i].Name.TrimStart('@');
            // These names override inference; the match is ordinal and case-sensitive after the
            // '@' is trimmed.
            var kind = name switch
            {
                "InstanceUri" => SqlEgressValueKind.InstanceUri,
                "Watermark" or "Anchor" or "EmitTime" => SqlEgressValueKind.Timestamp,
                _ => InferKind(rows, i),
            };
            columns.Add(new SqlEgressColumn(name, kind));
        }
        return columns;
    }

    private static SqlEgressValueKind InferKind(IReadOnlyList<IReadOnlyList<SqlParam>> rows, int index)
    {
        foreach (var row in rows)
        {
            var value = row[index].Value;
            if (value is null or DBNull) continue;
            // The first non-null value decides, so a column holding null, 3, 2.5 is Long. decimal
            // maps to Double.
            return value switch
            {
                double or float or decimal => SqlEgressValueKind.Double,
                long or int or short or byte => SqlEgressValueKind.Long,
                bool => SqlEgressValueKind.Bool,
                DateTime or DateTimeOffset => SqlEgressValueKind.Timestamp,
                _ => SqlEgressValueKind.String,
            };
        }
        // A column that is null or DBNull in every row falls back to String.
        return SqlEgressValueKind.String;
    }
}
