using System.Data.Common;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Bridge.Sql.Core;

/// <summary>
/// Everything a backend family needs for the SQL egress sink: where a connection comes from,
/// how a batch is staged, how to describe a healthy server, and how to diagnose a
/// connection failure.
/// </summary>
public interface ISqlEgressDialect
{
    /// <summary>Short family tag of this dialect.</summary>
    string Name { get; }

    /// <summary>Creates (does not open) a connection of this family.</summary>
    DbConnection CreateConnection(string connectionString);

    /// <summary>
    /// Stages <paramref name="rows"/>, shaped by <paramref name="columns"/>, on
    /// <paramref name="connection"/> within <paramref name="transaction"/> (when non-null),
    /// using <paramref name="timeoutSeconds"/> as the command timeout.
    /// </summary>
    Task<SqlEgressStagedBatch> StageBatchAsync(
        DbConnection connection,
        DbTransaction? transaction,
        IReadOnlyList<SqlEgressColumn> columns,
        IReadOnlyList<IReadOnlyList<SqlParam>> rows,
        int timeoutSeconds,
        CancellationToken cancellationToken);

    /// <summary>
    /// Issues this family's version probe against an already-opened <paramref name="connection"/>
    /// and returns a description of the server plus any warnings worth surfacing.
    /// </summary>
    Task<SqlEgressServerDescription> DescribeServerAsync(DbConnection connection, CancellationToken cancellationToken);

    /// <summary>
    /// Classifies a connection-phase failure into a user-facing test error.
    /// </summary>
    PluginTestError ClassifyConnectionFailure(Exception exception);
}
