/*
 * A PostgreSQL dialect for the SQL core, built on Npgsql, and the plug-in module that hands it
 * out. The core asks it how to quote a name, which parameter markers to use and how to build
 * parameters from pushed literals, template values and plain values. It also asks for the paging
 * clause and which user SQL to refuse, and uses it to test a connection string. ComposePaging
 * writes OFFSET only when the sort was pushed. Each regex in Rejects pairs with the message
 * reported for a query it matches.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Npgsql;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.Shared.Templates;
using Selravo.Connect.Sql.Core;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Tests;

/// <summary>
/// A short PostgreSQL dialect over Npgsql, the example of a dialect plug-in that the SQL core
/// (Selravo.Connect.Sql.Core) is written for: quoting, parameter markers, paging and refusals.
/// </summary>
public sealed class PostgresDialect : ISqlDialect
{
    /// <summary>
    /// The first part of every datasource id this dialect produces, as in "postgres:sql1".
    /// </summary>
    public string DatasourceIdPrefix => "postgres";

    public DbConnection CreateConnection(string connectionString) => new NpgsqlConnection(connectionString);

    /// <summary>
    /// On success the name is wrapped in double quotes with any inner double quote doubled, so a"b
    /// becomes "a""b"; on failure escaped is empty and false is returned.
    /// </summary>
    public bool TryEscapeIdentifier(string raw, out string escaped)
    {
        // PostgreSQL quotes any name but the empty one and one holding a NUL.
        var ok = raw.Length > 0 && !raw.Contains('\0');
        escaped = ok ? "\"" + raw.Replace("\"", "\"\"") + "\"" : "";
        return ok;
    }

    public string ParameterName(int index) => "@p" + index;

    public string WatermarkParameterName => "@watermark";

    /// <summary>
    /// Maps each known literal kind to a CLR value for Npgsql. Date-time ticks become a UTC
    /// DateTime, so the value compares as an instant against timestamptz. Any other kind, such as a
    /// null literal, yields no parameter and returns false.
    /// </summary>
    public bool TryCreateLiteralParameter(string name, PushdownExpr literal, out DbParameter parameter)
    {
        object? value = literal switch
        {
            StringLiteralExpr s => s.Value,
            LongLiteralExpr l => l.Value,
            DoubleLiteralExpr d => d.Value,
            BoolLiteralExpr b => b.Value,
            DateTimeLiteralExpr t => new DateTime(t.Ticks, DateTimeKind.Utc),
            _ => null,
        };
        parameter = value is null ? null! : new NpgsqlParameter(name, value);
        return value is not null;
    }

    /// <summary>
    /// Template values arrive as text and are parsed to the declared type. A value that does not
    /// parse throws a FormatException from Parse. Types not listed are bound as the raw string.
    /// </summary>
    public DbParameter CreateTemplateParameter(string name, TemplateParameterType type, string rawValue) => new NpgsqlParameter(name, type switch
    {
        TemplateParameterType.Int => int.Parse(rawValue),
        TemplateParameterType.Long => long.Parse(rawValue),
        TemplateParameterType.Guid => Guid.Parse(rawValue),
        TemplateParameterType.Bool => bool.Parse(rawValue),
        _ => (object)rawValue,
    });

    public DbParameter CreateValueParameter(string name, object value) => new NpgsqlParameter(name, value);

    // LIMIT always lands; OFFSET only after an ORDER BY, as rows have no stable order without one.
    public PagingResult ComposePaging(int? limit, int? skip, bool sortPushed)
    {
        // A skip without a pushed sort is dropped here, so the offset flag below reports it as not
        // written.
        var offset = sortPushed ? skip : null;
        // Example: limit 5, skip 10, sorted gives "LIMIT 5 OFFSET 10"; limit 5, skip 10, unsorted
        // gives "LIMIT 5"; no limit and unsorted gives an empty string.
        var clause = string.Join(' ', new[] { limit is { } l ? $"LIMIT {l}" : null, offset is { } o ? $"OFFSET {o}" : null }.OfType<string>());
        // An empty clause is handed back as null; the two flags say whether a LIMIT and an OFFSET
        // were written.
        return new PagingResult(clause.Length == 0 ? null! : clause, null, limit is not null, offset is not null);
    }

    /// <summary>
    /// The bare limit is not used here: paging comes only from ComposePaging.
    /// </summary>
    public string OpenSelect(int? bareLimit) => "SELECT *";

    public string TailLimitClause(int? bareLimit) => null!;

    /// <summary>
    /// The first pattern refuses any of these write keywords as a whole word, in any case. The
    /// second refuses a semicolon followed by more text, so "SELECT 1;" passes and "SELECT 1;
    /// SELECT 2" does not.
    /// </summary>
    public UserSqlRejects Rejects { get; } = new([
        (new Regex(@"\b(INSERT|UPDATE|DELETE|MERGE|TRUNCATE|DROP|ALTER|CREATE)\b", RegexOptions.IgnoreCase), "A query only reads: it may not change the database."),
        (new Regex(@";\s*\S"), "A query is one statement."),
    ]);

    /// <summary>
    /// Only opening a connection is tried. The topic count goes into the message alone. Only
    /// NpgsqlException becomes a failed result; other exceptions, such as a cancellation,
    /// propagate.
    /// </summary>
    public async Task<PluginTestResult> TestAsync(string connectionString, TimeSpan commandTimeout, int topicCount, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            await using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);
            return PluginTestResult.Passed($"Connected; {topicCount} topic(s).", watch.Elapsed);
        }
        catch (NpgsqlException ex)
        {
            return PluginTestResult.Failed("Could not connect.", watch.Elapsed, "Connection", ex.Message);
        }
    }
}

/// <summary>The dialect's plug-in module, as a dialect plug-in would ship it.</summary>
public sealed class PostgresPluginModule : SqlConnectorPluginModule
{
    /// <summary>
    /// The name this plug-in type is listed under.
    /// </summary>
    public override string TypeName => "PostgreSQL";

    protected override ISqlDialect CreateDialect() => new PostgresDialect();
}
