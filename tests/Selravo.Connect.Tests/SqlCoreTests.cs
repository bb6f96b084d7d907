/*
 * Tests of the SQL core against a PostgreSQL server on localhost, through the PostgreSQL dialect.
 * PgDatabase creates one fresh database per test class, holding four readings rows, and drops it
 * afterwards; every test reads that same table. Each test serializes settings to JSON, wraps them
 * in a PluginContext and lets PostgresPluginModule build a plug-in. It then reads ranges or
 * subscribes, and checks the returned rows and what is owed back as residual. A test that inserts
 * a row deletes it again, so the others still see four rows.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Connect.Tests;

/// <summary>A database of the test run's own on the local PostgreSQL, with a small readings table, dropped after.</summary>
public sealed class PgDatabase : IAsyncLifetime
{
    /// <summary>
    /// Credentials for the local test server. CREATE and DROP connect through its postgres
    /// database.
    /// </summary>
    private const string Server = "Host=localhost;Port=5432;Username=selravo;Password=selravo";
    /// <summary>
    /// A GUID in "N" form is 32 hex digits, so the name is a valid unquoted identifier and differs
    /// on every run.
    /// </summary>
    private readonly string _name = "selravo_test_" + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Pooling off means a disposed connection is really closed instead of kept idle in a pool.
    /// </summary>
    public string ConnectionString => $"{Server};Database={_name};Pooling=false";

    public async Task InitializeAsync()
    {
        // A database cannot create itself, so CREATE DATABASE runs while connected to the postgres
        // database.
        await Execute(Server + ";Database=postgres", $"CREATE DATABASE {_name}");
        // Rows seq 1 to 4: A 1.0, A 2.0, B 3.0, and a NULL line with 4.0. The NULL line is what
        // the IS NULL and <> cases rely on.
        await Execute(ConnectionString, """
            CREATE TABLE readings (ts timestamptz NOT NULL, line text, speed double precision, seq bigint);
            INSERT INTO readings VALUES
              ('2026-01-01T00:00:00Z', 'A', 1.0, 1), ('2026-01-01T00:01:00Z', 'A', 2.0, 2),
              ('2026-01-01T00:02:00Z', 'B', 3.0, 3), ('2026-01-01T00:03:00Z', NULL, 4.0, 4);
            """);
    }

    /// <summary>
    /// FORCE ends any session still open on the database, such as a plug-in's, so the drop does not
    /// fail on it.
    /// </summary>
    public Task DisposeAsync() => Execute(Server + ";Database=postgres", $"DROP DATABASE IF EXISTS {_name} WITH (FORCE)");

    public static async Task Execute(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}

/// <summary>What Connect hands a plug-in instance, over settings given as JSON.</summary>
internal sealed class PluginContext(string id, string settingsJson) : IConnectorPluginContext, IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    public string Id { get; } = id;
    /// <summary>
    /// The settings JSON becomes the configuration root, so keys such as ConnectionString and
    /// Queries sit at the top level.
    /// </summary>
    public IConfiguration Section { get; } = new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(settingsJson))).Build();
    public ILoggerFactory LoggerFactory => NullLoggerFactory.Instance;
    public IPluginHealthReporter Health => NullPluginHealthReporter.Instance;
    public string CertificatesPath => "";
    public CancellationToken Lifetime => _lifetime.Token;
    /// <summary>
    /// The handler is never called. The returned default registration does nothing when disposed.
    /// </summary>
    public IDisposable OnConfigChange(Action<IConfiguration> handler) => new CancellationTokenRegistration();
    /// <summary>
    /// Cancels Lifetime before freeing its source, so anything watching the token sees
    /// cancellation.
    /// </summary>
    public void Dispose() { _lifetime.Cancel(); _lifetime.Dispose(); }
}

/// <summary>
/// The SQL core (Selravo.Connect.Sql.Core) through a PostgreSQL dialect against the local server:
/// what it pushes into SQL, as parameters, what it hands back as residual, and what it refuses.
/// </summary>
public sealed class SqlCoreTests(PgDatabase db) : IClassFixture<PgDatabase>
{
    private const string Sql = "SELECT ts AS \"Timestamp\", line, speed, seq FROM readings";

    private static FieldRefExpr Field(params string[] path) => new(path);
    private static ComparePredicate Cmp(PushdownCompareOp op, FieldRefExpr field, PushdownExpr value) => new(op, field, value);

    /// <summary>
    /// Id "sql1" prefixes every path the plug-in serves. PollInterval is written as a TimeSpan
    /// string of 200 ms.
    /// </summary>
    private IConnectorPlugin Create(object queries, out PluginContext context)
    {
        var settings = System.Text.Json.JsonSerializer.Serialize(new { ConnectionString = db.ConnectionString, Queries = queries, Subscription = new { PollInterval = "00:00:00.200" } });
        context = new PluginContext("sql1", settings);
        return new PostgresPluginModule().Create(context);
    }

    private ConnectorRangeResponse Read(string path, PushdownRequest pushdown, object? queries = null)
    {
        // Defaults to the single topic "readings" over the base query.
        var plugin = Create(queries ?? new Dictionary<string, object> { ["readings"] = new { Sql } }, out var context);
        using (context)
            return plugin.Datasource.GetRange(new ConnectorRangeRequest(path, pushdown));
    }

    /// <summary>
    /// Single throws if the result has no double column named speed.
    /// </summary>
    private static double[] Speeds(ConnectorRangeResponse r) => r.Rows.Columns.OfType<DoubleColumn>().Single(c => c.Name == "speed").Values;

    [Fact]
    public void A_range_read_pushes_filter_sort_and_limit_into_SQL_and_returns_the_untranslatable_rest_as_residual()
    {
        // A nested field path has no column in the query, so this comparison cannot be written as
        // SQL.
        var nested = Cmp(PushdownCompareOp.Eq, Field("meta", "unit"), new StringLiteralExpr("m/s"));
        var response = Read("sql1/readings", new PushdownRequest(
            new AndPredicate([Cmp(PushdownCompareOp.Gte, Field("speed"), new DoubleLiteralExpr(2)), Cmp(PushdownCompareOp.Neq, Field("line"), new StringLiteralExpr("C")), nested]),
            [new PushdownSortKey(Field("speed"), SortDirection.Desc)], Limit: 1, Skip: 1));

        // speed >= 2 and line <> 'C' leaves B (3.0) and A (2.0) (NULL <> 'C' is not true); sorted
        // down and paged past the first, one row.
        Assert.Equal([2.0], Speeds(response));
        // Only the nested comparison comes back; the sort, limit and skip were all pushed.
        Assert.Equal(new PushdownResidual(nested, [], null, null), response.Residual);

        // A literal is bound as a parameter, never spliced into the SQL.
        var injection = Read("sql1/readings", new PushdownRequest(Cmp(PushdownCompareOp.Eq, Field("line"), new StringLiteralExpr("A' OR '1'='1")), [], null, null));
        Assert.Equal(0, injection.Rows.RowCount);
        Assert.True(injection.Residual.IsEmpty);
    }

    [Fact]
    public void Or_and_not_translate_whole_or_stay_behind_whole_and_null_equality_is_IS_NULL()
    {
        // One branch is on a nested field, so the OR cannot be written; all four rows return and
        // the whole OR is the residual.
        var or = new OrPredicate([Cmp(PushdownCompareOp.Gt, Field("speed"), new DoubleLiteralExpr(3)), Cmp(PushdownCompareOp.Eq, Field("meta", "x"), new LongLiteralExpr(1))]);
        var partialOr = Read("sql1/readings", new PushdownRequest(or, [], null, null));
        Assert.Equal(4, partialOr.Rows.RowCount);
        Assert.Equal(or, partialOr.Residual.Predicate);

        var fullOr = Read("sql1/readings", new PushdownRequest(new OrPredicate([
            Cmp(PushdownCompareOp.Lt, Field("speed"), new DoubleLiteralExpr(2)), Cmp(PushdownCompareOp.Eq, Field("line"), new NullLiteralExpr())]), [], null, null));
        // speed < 2 matches 1.0 and line = NULL becomes IS NULL, matching the 4.0 row; Order()
        // makes the check independent of row order.
        Assert.Equal([1.0, 4.0], Speeds(fullOr).Order());
        Assert.True(fullOr.Residual.IsEmpty);

        // NOT (line <> NULL) is the same as line IS NULL, so only the 4.0 row matches.
        var not = Read("sql1/readings", new PushdownRequest(new NotPredicate(Cmp(PushdownCompareOp.Neq, Field("line"), new NullLiteralExpr())), [], null, null));
        Assert.Equal([4.0], Speeds(not));

        // A sort that cannot be written whole is not written at all; the skip it carried waits with it.
        var sort = Read("sql1/readings", new PushdownRequest(null, [new PushdownSortKey(Field("speed"), SortDirection.Asc), new PushdownSortKey(Field("a", "b"), SortDirection.Asc)], Limit: 2, Skip: 1));
        // With no ORDER BY the dialect still writes LIMIT 2 but drops OFFSET, so two rows come
        // back.
        Assert.Equal(2, sort.Rows.RowCount);
        // Both sort keys and the skip of 1 are owed back; the limit is not, as it was pushed.
        Assert.Equal((2, (int?)null, (int?)1), (sort.Residual.SortKeys.Count, sort.Residual.Limit, sort.Residual.Skip));
    }

    [Fact]
    public void Topics_advertise_paths_and_templates_and_a_template_read_binds_its_placeholder()
    {
        // "[Line]" names a template placeholder, bound to @Line in the query and declared as a
        // string.
        var queries = new Dictionary<string, object>
        {
            ["readings"] = new { Sql },
            ["line/[Line]"] = new { Sql = Sql + " WHERE line = @Line", Parameters = new { Line = "string" } },
        };
        var plugin = Create(queries, out var context);
        using (context)
        {
            var descriptor = Assert.Single(plugin.Datasource.Describe());
            // The dialect prefix joined to the context id.
            Assert.Equal("postgres:sql1", descriptor.DatasourceId);
            Assert.Equal(["sql1/readings"], descriptor.BindingPaths);
            Assert.Equal(["sql1/line/[Line:string]"], descriptor.Templates);

            // "A" from the path fills @Line, giving the two A rows, 1.0 and 2.0.
            var lineA = plugin.Datasource.GetRange(new ConnectorRangeRequest("sql1/line/A", PushdownRequest.Empty));
            Assert.Equal([1.0, 2.0], Speeds(lineA));
            // A path no topic serves answers nothing and owes the whole request back.
            var request = new PushdownRequest(null, [], Limit: 3, null);
            var unknown = plugin.Datasource.GetRange(new ConnectorRangeRequest("sql1/nothing", request));
            Assert.Equal((0, 3), (unknown.Rows.RowCount, unknown.Residual.Limit));
        }
    }

    [Fact]
    public async Task User_SQL_that_the_dialect_refuses_or_a_bad_key_is_left_out_and_reported_by_Test()
    {
        // purge matches the write-keyword pattern, two matches the one-statement pattern, and typo
        // declares Idd while its path uses [Id].
        var queries = new Dictionary<string, object>
        {
            ["readings"] = new { Sql },
            ["purge"] = new { Sql = "DELETE FROM readings RETURNING *" },
            ["two"] = new { Sql = Sql + "; SELECT 1" },
            ["typo/[Id]"] = new { Sql, Parameters = new { Idd = "int" } },
        };
        var plugin = Create(queries, out var context);
        using (context)
        {
            // All three bad topics are left out; only the good path is advertised.
            Assert.Equal(["sql1/readings"], Assert.Single(plugin.Datasource.Describe()).BindingPaths);
            var test = await new PostgresPluginModule().TestAsync(context, CancellationToken.None);
            Assert.False(test.Success);
            var errors = string.Join("\n", test.Errors.Select(e => e.Detail));
            Assert.Contains("'purge': A query only reads", errors);
            Assert.Contains("'two': A query is one statement", errors);
            // Each refusal names its topic key, followed by the dialect's message where one
            // applies.
            Assert.Contains("'typo/[Id]'", errors);
        }
        // The refused statement never ran.
        Assert.Equal(4, Read("sql1/readings", PushdownRequest.Empty).Rows.RowCount);

        // The same check with only the good topic passes.
        var good = Create(new Dictionary<string, object> { ["readings"] = new { Sql } }, out var goodContext);
        using (goodContext)
            Assert.True((await new PostgresPluginModule().TestAsync(goodContext, CancellationToken.None)).Success);
    }

    [Fact]
    public async Task A_watermark_subscription_sends_the_snapshot_then_only_rows_past_the_watermark()
    {
        // seq is the watermark column: after the snapshot, only rows with a higher seq are sent.
        var queries = new Dictionary<string, object> { ["readings"] = new { Sql, Subscription = new { WatermarkColumn = "seq" } } };
        var plugin = Create(queries, out var context);
        var sink = new Sink();
        // The sink is attached before subscribing, so it is in place before any rows are emitted.
        plugin.Datasource.AttachSink(sink);
        using (context)
        {
            var id = Guid.NewGuid();
            var ack = Assert.Single(plugin.Datasource.Subscribe([new SubscriptionRequest(id, "sql1/readings", PushdownRequest.Empty, null)]));
            Assert.Equal(SubscriptionStatus.Active, ack.Status);
            // Emitted is a class, so FirstOrDefault yields null until a row set arrives, and Until
            // keeps polling.
            var snapshot = await Loopback.Until(() => Task.FromResult(sink.Rows.FirstOrDefault()), 10, "the snapshot");
            Assert.Equal((EmitKind.Snapshot, 4), (snapshot.Kind, snapshot.Rows.RowCount));

            // seq 5 is past the four snapshot rows, so the next poll should emit it as an update.
            await PgDatabase.Execute(db.ConnectionString, "INSERT INTO readings VALUES ('2026-01-01T00:04:00Z', 'C', 9.5, 5)");
            try
            {
                var update = await Loopback.Until(() => Task.FromResult(sink.Rows.FirstOrDefault(r => r.Kind == EmitKind.Update)), 10, "the new row");
                // The update's rows are wrapped in a response only to reuse Speeds; just the new
                // 9.5 row is in it.
                Assert.Equal([9.5], Speeds(new ConnectorRangeResponse(update.Rows, PushdownResidual.Empty)));
            }
            finally
            {
                // Unsubscribing first stops polling; deleting the row restores the four-row table
                // the other tests expect.
                plugin.Datasource.Unsubscribe([id]);
                await PgDatabase.Execute(db.ConnectionString, "DELETE FROM readings WHERE seq = 5");
            }
            // The snapshot is followed by a SnapshotComplete status.
            Assert.Contains(SubscriptionStatus.SnapshotComplete, sink.Statuses);
        }
        await plugin.DisposeAsync();
    }

    private sealed record Emitted(CompoundRowSet Rows, EmitKind Kind);

    private sealed class Sink : ISubscriptionSink
    {
        public ConcurrentQueue<Emitted> Rows { get; } = new();
        public ConcurrentQueue<SubscriptionStatus> Statuses { get; } = new();
        /// <summary>
        /// Subscription id and timestamp are not kept: each test here holds one subscription.
        /// </summary>
        public void OnRows(Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT) => Rows.Enqueue(new Emitted(rows, kind));
        public void OnStatus(Guid subscriptionId, SubscriptionStatus status, string? reason) => Statuses.Enqueue(status);
        public void OnWatermark(Guid subscriptionId, long watermarkT) { }
    }
}
