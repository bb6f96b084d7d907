using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Aveva.Historian;
using Selravo.Core.Plugins.Abstractions;
using static Selravo.Connect.Plugins.Tests.ConnectHost;

namespace Selravo.Connect.Plugins.Tests;

/// <summary>
/// SQL Server cannot run here: the AVEVA Historian plug-in is followed through its own code, with
/// its SQL client's factory hook handed a client over the test's rows that records the queries the
/// real client would send (AvevaQueries, built into a command by AvevaSqlClient.BuildCommand).
/// </summary>
public sealed class AvevaHistorianPluginTests
{
    private static readonly DateTime T0 = DateTime.UtcNow.AddHours(-1).Date.AddHours(DateTime.UtcNow.AddHours(-1).Hour);

    private static readonly object Settings = new
    {
        Server = "historian.plant.local",
        Username = "reader",
        Password = "pw",
        DefaultLookback = "03:00:00",
        PollInterval = "00:00:00.200",
        SafetyLag = "00:00:00",
        Topics = new Dictionary<string, object> { ["reactor"] = new { TagFilter = "Reactor%" } },
    };

    [Fact]
    public async Task Catalogue_range_read_and_polling_go_through_the_sql_it_builds_and_map_its_rows()
    {
        var history = new RuntimeDb(
            new AvevaTag("ReactorTemp", "Reactor temperature", "degC"),
            new AvevaTag("ReactorLevel", "Reactor level", ""));
        history.Record("ReactorTemp", new AvevaTvq(T0, 80.5, "System.Double", AvevaQuality.Good));
        history.Record("ReactorTemp", new AvevaTvq(T0.AddMinutes(1), 81.0, "System.Double", (AvevaQuality)64));
        history.Record("ReactorTemp", new AvevaTvq(T0.AddMinutes(2), 81.5, "System.Double", AvevaQuality.Good));

        // The module's own instance binds the catalogue with no server at all.
        var module = new AvevaHistorianPluginModule();
        await using (var deployed = await DeployAsync(module, "aveva", Settings))
            Assert.Equal(new[] { "aveva/Reactor%/[Tag:path]" }, deployed.Instance.Datasource.Describe().Single().Templates);

        var context = CreateContext("aveva", Settings);
        var options = PluginSettings.BindSettings<AvevaHistorianOptions>(context.Section);
        await using var instance = new AvevaHistorianInstance(context, options, NullLogger<AvevaHistorianInstance>.Instance, _ => history);
        var sink = new RecordingSink();
        instance.AttachSink(sink);
        Assert.Equal(new[] { "aveva/reactor" }, instance.Describe().Single().BindingPaths);

        // Catalogue: the topic's filter goes as the LIKE parameter; each tag a row.
        var catalog = instance.GetRange(new ConnectorRangeRequest("aveva/reactor", PushdownRequest.Empty)).Rows;
        Assert.Equal(new[] { "ReactorTemp", "ReactorLevel" }, catalog.Col<StringColumn>("name").Values);
        Assert.Equal(new[] { false, true }, catalog.Col<StringColumn>("unit").Nulls ?? new bool[2]);
        var browse = history.Sent.First();
        Assert.Contains("WHERE Tag.TagName LIKE @tagFilter", browse.CommandText);
        Assert.Equal("Reactor%", browse.Parameters["@tagFilter"].Value);

        // Range read: [start, end] becomes DateTime > @afterUtc (one tick before start) AND DateTime <= @asOfUtc.
        var range = instance.GetRange(new ConnectorRangeRequest("aveva/Reactor%/ReactorTemp",
            Where(Ts(PushdownCompareOp.Gte, T0), Ts(PushdownCompareOp.Lte, T0.AddMinutes(1))))).Rows;
        var read = history.Sent.Last();
        Assert.Contains("FROM History", read.CommandText);
        Assert.DoesNotContain("ReactorTemp", read.CommandText);
        Assert.Equal("ReactorTemp", read.Parameters["@tag"].Value);
        Assert.Equal((T0.AddTicks(-1), SqlDbType.DateTime2), (read.Parameters["@afterUtc"].Value, read.Parameters["@afterUtc"].SqlDbType));
        Assert.Equal((T0.AddMinutes(1), SqlDbType.DateTime2), (read.Parameters["@asOfUtc"].Value, read.Parameters["@asOfUtc"].SqlDbType));

        // Row mapping: a value that is not of Good quality is masked; Quality carries the code.
        Assert.Equal(new[] { T0.Ticks, T0.AddMinutes(1).Ticks }, range.Col<DateTimeColumn>("Timestamp").Ticks);
        Assert.Equal(new[] { 192, 64 }, range.Col<IntColumn>("Quality").Values);
        var value = range.Col<DoubleColumn>("Value");
        Assert.Equal(80.5, value.Values[0]);
        Assert.Equal(new[] { false, true }, value.Nulls);

        // Polling: the lookback as the snapshot, then each newly recorded row once.
        var sub = Guid.NewGuid();
        Assert.Equal(SubscriptionStatus.Active, instance.Subscribe(new[] { new SubscriptionRequest(sub, "aveva/Reactor%/ReactorTemp", PushdownRequest.Empty, null) }).Single().Status);
        await WaitUntilAsync(() => sink.Has(sub, SubscriptionStatus.SnapshotComplete), "the snapshot");
        Assert.Equal(3, sink.Of(sub, EmitKind.Snapshot).Single().RowCount);
        history.Record("ReactorTemp", new AvevaTvq(DateTime.UtcNow, 82.0, "System.Double", AvevaQuality.Good));
        await WaitUntilAsync(() => sink.Of(sub, EmitKind.Update).Any(), "a polled row");
        Assert.Equal(new[] { 82.0 }, sink.Of(sub, EmitKind.Update).Single().Col<DoubleColumn>("Value").Values);
        instance.Unsubscribe(new[] { sub });
    }

    /// <summary>
    /// The Runtime database's Tag and History tables as rows in memory. Each call builds the command
    /// the SQL client would send, and answers it as the query's WHERE clause reads.
    /// </summary>
    private sealed class RuntimeDb(params AvevaTag[] tags) : IAvevaHistorianClient
    {
        private readonly ConcurrentQueue<AvevaTvq> _history = new();
        private readonly ConcurrentDictionary<AvevaTvq, string> _tagOf = new();

        public ConcurrentQueue<SqlCommand> Sent { get; } = new();

        public void Record(string tag, AvevaTvq tvq)
        {
            _tagOf[tvq] = tag;
            _history.Enqueue(tvq);
        }

        private void Send((string Sql, AvevaQueryParameter[] Parameters) query) =>
            Sent.Enqueue(AvevaSqlClient.BuildCommand(query, new SqlConnection()));

        public Task<AvevaTestConnectResult> TestConnectAsync(CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<IReadOnlyList<AvevaTag>> BrowseTagsAsync(string tagFilter, CancellationToken cancellationToken)
        {
            Send(AvevaQueries.BrowseTags(tagFilter));
            var prefix = tagFilter.TrimEnd('%');
            return Task.FromResult<IReadOnlyList<AvevaTag>>(tags.Where(t => t.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList());
        }

        public Task<IReadOnlyList<AvevaTvq>> GetHistoryAsync(string tag, DateTime afterUtc, DateTime asOfUtc, CancellationToken cancellationToken)
        {
            Send(AvevaQueries.GetHistory(tag, afterUtc, asOfUtc));
            return Task.FromResult<IReadOnlyList<AvevaTvq>>(_history
                .Where(v => _tagOf[v] == tag && v.TimestampUtc > afterUtc && v.TimestampUtc <= asOfUtc)
                .OrderBy(v => v.TimestampUtc).ToList());
        }

        public Task<AvevaTvq?> GetLatestAsync(string tag, CancellationToken cancellationToken)
        {
            Send(AvevaQueries.GetLatest(tag));
            return Task.FromResult<AvevaTvq?>(_history.Where(v => _tagOf[v] == tag).OrderBy(v => v.TimestampUtc).LastOrDefault());
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
