using System.Data.Common;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// Reads a source through one dialect: opens a connection per read, runs the composed SQL with
/// its parameters under the configured command timeout and drains the result into a row set.
/// A connection that cannot be opened surfaces as <see cref="SqlConnectionFailedException"/>
/// carrying the dialect's classification.
/// </summary>
internal sealed class SqlTopicConnection(ISqlDialect dialect, string connectionString, TimeSpan commandTimeout)
{
    public ISqlDialect Dialect { get; } = dialect;

    public async Task<CompoundRowSet> ReadAsync(string sql, IEnumerable<DbParameter> parameters, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = (int)Math.Ceiling(commandTimeout.TotalSeconds);
        foreach (var parameter in parameters)
            command.Parameters.Add(parameter);
        Dialect.PrepareCommand(command);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        return SqlReaderToColumns.Build(reader, cancellationToken);
    }

    /// <summary>Opens a connection and runs the dialect's probe statement.</summary>
    public async Task ProbeAsync(CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = Dialect.ProbeSql;
        command.CommandTimeout = (int)Math.Ceiling(commandTimeout.TotalSeconds);
        Dialect.PrepareCommand(command);
        await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = Dialect.CreateConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return connection;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw new SqlConnectionFailedException(Dialect.ClassifyConnectionFailure(ex), ex);
        }
    }
}
