using System.Data.Common;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.Shared.Templates;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Sql.Core;

/// <summary>
/// The SQL Server-or-ClickHouse shaped difference. Everything that genuinely differs
/// between the two engines - connection, identifier quoting, parameter markers - lives
/// here; everything else about reading a source is written once in <see cref="SqlTopicConnection"/>.
/// </summary>
public interface ISqlDialect
{
    /// <summary>The "sqlserver" / "clickhouse" id a provider scopes its rows with.</summary>
    string DatasourceIdPrefix { get; }

    /// <summary>
    /// Opens nothing itself; the caller owns the returned connection and decides when to open and
    /// dispose it.
    /// </summary>
    DbConnection CreateConnection(string connectionString);

    /// <summary>
    /// Quotes a raw column name for this engine. Returns false for a name this engine cannot
    /// quote, which keeps the term in the residual rather than sending it on as broken SQL.
    /// </summary>
    bool TryEscapeIdentifier(string raw, out string escaped);

    /// <summary>
    /// Called with 0, 1, 2 and so on in translation order, so each name must differ for every index
    /// within one query.
    /// </summary>
    string ParameterName(int index);

    /// <summary>
    /// Must not clash with any name ParameterName can return, since both can sit in the same
    /// command.
    /// </summary>
    string WatermarkParameterName { get; }

    /// <summary>
    /// Returns false for a literal this engine cannot bind, which leaves the comparison in the
    /// residual.
    /// </summary>
    bool TryCreateLiteralParameter(string name, PushdownExpr literal, out DbParameter parameter);

    /// <summary>
    /// Builds a parameter from a template value given as raw text, typed by the template's declared
    /// parameter type.
    /// </summary>
    DbParameter CreateTemplateParameter(string name, TemplateParameterType type, string rawValue);

    DbParameter CreateValueParameter(string name, object value);

    /// <summary>
    /// How a plain LIMIT and a skip land for this engine, and whether they land as their
    /// own keyword or widen a paging clause the sort has already written.
    /// </summary>
    PagingResult ComposePaging(int? limit, int? skip, bool sortPushed);

    /// <summary>
    /// <c>SELECT [TOP (n)]</c> - ClickHouse spells the bare limit <c>LIMIT</c> at the end.
    /// </summary>
    string OpenSelect(int? bareLimit);

    /// <summary>
    /// <c>[OFFSET … FETCH …]</c> or <c>[LIMIT n]</c> - the clause that follows the order by. Empty
    /// once a sort has made paging part of it.
    /// </summary>
    string TailLimitClause(int? bareLimit);

    /// <summary>
    /// What this engine refuses in user-written SQL.
    /// </summary>
    UserSqlRejects Rejects { get; }

    /// <summary>
    /// An engine-specific hint for the query, or null when the engine has none.
    /// </summary>
    string? QueryHint(bool recompile) => null;

    /// <summary>
    /// topicCount is passed through so the test result can report how many topics the source
    /// exposes.
    /// </summary>
    Task<PluginTestResult> TestAsync(string connectionString, TimeSpan commandTimeout, int topicCount, CancellationToken cancellationToken);

    /// <summary>
    /// Sets this command up before it runs; a dialect that has nothing to set changes nothing.
    /// </summary>
    public void PrepareCommand(DbCommand command) { }

    // An engine that has nothing cheaper keeps the default probe.
    string ProbeSql => "SELECT 1";

    /// <summary>
    /// Where this engine's drivers put the line between a wrong address and a live server
    /// that refused. The default uses the shared classification without a driver-specific
    /// refusal check.
    /// </summary>
    PluginConnectionResult ClassifyConnectionFailure(Exception ex)
        => SqlConnectionFailure.Classify(ex);
}
