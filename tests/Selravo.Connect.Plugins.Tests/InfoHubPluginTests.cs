using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.InfoHub;
using Selravo.Stubs.Connect;
using static Selravo.Connect.Plugins.Tests.ConnectHost;

namespace Selravo.Connect.Plugins.Tests;

public sealed class InfoHubPluginTests
{
    private const string Token = "server-key-7";
    /// <summary>
    /// The whole UTC hour that starts between one and two hours before now, held at zero offset.
    /// Even the last seeded value, T0 plus 30 minutes, stays in the past and inside the three-hour
    /// lookback.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(DateTime.UtcNow.AddHours(-1).Date.AddHours(DateTime.UtcNow.AddHours(-1).Hour), TimeSpan.Zero);

    private static InfoHubData Data() => new()
    {
        ServerKeyToken = Token,
        Folders = { new InfoHubFolderData(1, "Plant"), new InfoHubFolderData(2, "Line 1", ParentId: 1), new InfoHubFolderData(3, "Utilities") },
        Metrics = { new InfoHubMetricData(10, "Throughput", FolderId: 2) },
        Measures =
        {
            new InfoHubMeasureData(100, "Flow", "Timestamp", "Retrieved", Unit: "m3/h", MetricId: 10),
            new InfoHubMeasureData(101, "Flow hourly", "Hourly", "Aggregated", Unit: "m3", MetricId: 10),
        },
        TagData =
        {
            [100] = new()
            {
                new InfoHubValueData(T0, 40, 192),
                new InfoHubValueData(T0.AddMinutes(10), 42, 192),
                new InfoHubValueData(T0.AddMinutes(20), null, 0),
                new InfoHubValueData(T0.AddMinutes(30), 44, 192),
            },
        },
    };

    /// <summary>
    /// The token parameter lets the same settings carry a wrong key for the refused test.
    /// </summary>
    private static object Settings(InfoHubStandIn server, string token = Token) => new
    {
        Host = server.BaseAddress.Host,
        Port = server.BaseAddress.Port,
        UseTls = false,
        ServerKeyToken = token,
        References = new Dictionary<string, object> { ["plant"] = new { Kind = "Folder", Id = 1 } },
        DefaultLookback = "03:00:00",
        PollInterval = "00:00:00.200",
        SafetyLag = "00:00:00",
    };

    [Fact]
    public async Task Catalogue_range_read_live_polling_and_test()
    {
        await using var server = await InfoHubStandIn.StartAsync(Data());
        var module = new InfoHubPluginModule();
        await using var hub = await DeployAsync(module, "ih", Settings(server));

        // Catalogue: the reference's path lists the Tags and Measures found walking its folders.
        var descriptor = (await hub.DescribedAsync()).Single();
        Assert.Equal(new[] { "ih/plant" }, descriptor.BindingPaths);
        Assert.Contains("ih/Folder/1/[TagId:int]", descriptor.Templates);
        var catalog = hub.Range("ih/plant").Rows;
        // Ids 100 and 101 are reached from folder 1 through child folder 2 and metric 10; folder 3
        // is not under Plant and adds nothing.
        Assert.Equal(new[] { 100, 101 }, catalog.Col<IntColumn>("id").Values);
        Assert.Equal(new[] { "Tag", "Measure" }, catalog.Col<StringColumn>("kind").Values);

        // Range read of one Tag over the pushed-down window.
        var range = hub.Range("ih/Folder/1/100", Where(Ts(PushdownCompareOp.Gte, T0.AddMinutes(10).UtcDateTime), Ts(PushdownCompareOp.Lte, T0.AddMinutes(30).UtcDateTime)));
        Assert.Equal(3, range.Rows.RowCount);
        Assert.Null(range.Residual.Predicate);

        // Live polling: the recent values as the snapshot, then each newly recorded value once.
        var sub = Guid.NewGuid();
        Assert.Equal(SubscriptionStatus.Active, hub.Subscribe(sub, "ih/Folder/1/100").Status);
        await WaitUntilAsync(() => hub.Sink.Has(sub, SubscriptionStatus.SnapshotComplete), "the snapshot");
        // All four seeded values lie within the three-hour lookback, so the snapshot has four
        // rows.
        Assert.Equal(4, hub.Sink.Of(sub, EmitKind.Snapshot).Single().RowCount);
        server.Append(100, new InfoHubValueData(DateTimeOffset.UtcNow, 47, 192));
        await WaitUntilAsync(() => hub.Sink.Of(sub, EmitKind.Update).Any(), "a polled update");
        var reads = server.DataReads;
        // Two further data reads after the first update give later polls the chance to repeat the
        // appended value; Assert.Single then shows it came only once.
        await WaitUntilAsync(() => server.DataReads >= reads + 2, "two more polls");
        var update = Assert.Single(hub.Sink.Of(sub, EmitKind.Update));
        Assert.Equal(1, update.RowCount);
        Assert.Contains(47.0, update.Columns.OfType<DoubleColumn>().Single().Values);
        hub.Instance.Datasource.Unsubscribe(new[] { sub });

        // Test: the top-level folders answer; a wrong ServerKey is an authentication failure.
        var test = await TestAsync(module, Settings(server));
        Assert.True(test.Success, test.Summary);
        // Two folders have no parent: Plant and Utilities.
        Assert.Equal("2", test.Diagnostics!["topLevelFolders"]);
        // The same settings with a different token; the failure names the Authentication criterion
        // and the ServerKeyToken field.
        var refused = await TestAsync(module, Settings(server, "stale-key"));
        Assert.False(refused.Success);
        Assert.Equal(("Authentication", "ServerKeyToken"), (refused.Errors.Single().Criterion, refused.Errors.Single().Field));
    }
}
