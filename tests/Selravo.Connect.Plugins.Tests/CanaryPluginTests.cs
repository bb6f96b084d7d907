using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.SelriTra.Historian;
using Selravo.Stubs.Connect;
using static Selravo.Connect.Plugins.Tests.ConnectHost;

namespace Selravo.Connect.Plugins.Tests;

public sealed class CanaryPluginTests
{
    private const string Temp = "Plant.Area1.Temp";
    /// <summary>
    /// The whole hour that starts between one and two hours before now; for example, at 14:37 UTC
    /// an hour back is 13:37, so T0 is 13:00. Every seeded value, the last at T0 plus three
    /// minutes, therefore lies in the past and inside the three-hour DefaultLookback.
    /// </summary>
    private static readonly DateTime T0 = DateTime.UtcNow.AddHours(-1).Date.AddHours(DateTime.UtcNow.AddHours(-1).Hour);

    /// <summary>
    /// There are three tags, two under Plant.Area1 and one under Plant.Area2, so the topic's node
    /// has one to leave out. Only Temp has values; its second carries Quality 0, and the others are
    /// reported as 192 by the range read below.
    /// </summary>
    private static CanaryData Data() => new()
    {
        Version = "24.1.0",
        Tags =
        {
            new CanaryTagData(Temp, "Kiln temperature", "degC", "Double"),
            new CanaryTagData("Plant.Area1.Line.Flow", "Feed flow", "t/h", "Double"),
            new CanaryTagData("Plant.Area2.Level", "Silo level", "%", "Double"),
        },
        Values =
        {
            [Temp] = new()
            {
                new CanaryValueData(T0, 20.0),
                new CanaryValueData(T0.AddMinutes(1), 21.0, Quality: 0),
                new CanaryValueData(T0.AddMinutes(2), 22.0),
                new CanaryValueData(T0.AddMinutes(3), 23.0),
            },
        },
    };

    private static object Settings(CanaryStandIn server) => new
    {
        Host = server.BaseAddress.Host,
        Port = server.BaseAddress.Port,
        UseTls = false,
        DefaultLookback = "03:00:00",
        HeartbeatInterval = "00:00:00.200",
        Topics = new Dictionary<string, object> { ["area1"] = new { NodePath = "Plant.Area1", IncludeSubNodes = true } },
    };

    [Fact]
    public async Task Catalogue_range_read_session_licence_retry_live_data_and_test()
    {
        // Declared before the deployment, so await using disposes the plug-in first and the server
        // after it.
        await using var server = await CanaryStandIn.StartAsync(Data());
        var module = new CanaryPluginModule();
        await using var canary = await DeployAsync(module, "cn", Settings(server));

        // Catalogue: the topic's node lists its tags (with sub nodes), described through GetTagInfo.
        var descriptor = (await canary.DescribedAsync()).Single();
        Assert.Equal(new[] { "cn/area1" }, descriptor.BindingPaths);
        Assert.Equal(new[] { "cn/Plant.Area1/[Tag:path]" }, descriptor.Templates);
        // The binding path area1 resolves to its node; Plant.Area2.Level is absent because it lies
        // outside Plant.Area1.
        var catalog = canary.Range("cn/area1").Rows;
        Assert.Equal(new[] { Temp, "Plant.Area1.Line.Flow" }, catalog.Col<StringColumn>("name").Values);
        Assert.Equal(new[] { "Kiln temperature", "Feed flow" }, catalog.Col<StringColumn>("description").Values);
        Assert.Equal(new[] { "degC", "t/h" }, catalog.Col<StringColumn>("unit").Values);

        // Range read over the pushed-down window, the view split off the tag's name.
        var path = "cn/Plant.Area1/" + Temp;
        // Both bounds are inclusive, so T0 plus one through T0 plus three minutes covers three of
        // Temp's four values.
        var window = Where(Ts(PushdownCompareOp.Gte, T0.AddMinutes(1)), Ts(PushdownCompareOp.Lte, T0.AddMinutes(3)));
        var range = canary.Range(path, window);
        Assert.Equal(new[] { 21.0, 22.0, 23.0 }, range.Rows.Col<DoubleColumn>("Value").Values);
        // The Quality 0 entry still carries its 21.0 in the Value column; only the code differs.
        Assert.Equal(new[] { 0, 192, 192 }, range.Rows.Col<IntColumn>("Quality").Values);
        // The catalogue and the range read shared one session.
        Assert.Equal(1, server.SessionsIssued);

        // The historian drops its sessions: its NoLicense answer makes the client take a new session and retry once.
        server.ExpireSessions();
        // The retried read returns the same three rows; one NoLicense answer and one new session
        // take SessionsIssued from 1 to 2.
        Assert.Equal(3, canary.Range(path, window).Rows.RowCount);
        Assert.Equal((1, 2), (server.NoLicenseAnswers, server.SessionsIssued));

        // Live data: the latest value as the snapshot, then each value the historian publishes.
        var sub = Guid.NewGuid();
        Assert.Equal(SubscriptionStatus.Active, canary.Subscribe(sub, path).Status);
        await WaitUntilAsync(() => canary.Sink.Has(sub, SubscriptionStatus.SnapshotComplete), "the snapshot");
        Assert.Equal(new[] { 23.0 }, canary.Sink.Of(sub, EmitKind.Snapshot).Single().Col<DoubleColumn>("Value").Values);
        await WaitUntilAsync(() => server.OpenStreams == 1, "the live stream to open");
        // A value for a tag outside the subscription goes first; the single update holding only
        // 24.5 shows it was not passed on.
        server.Publish("Plant.Area2.Level", new CanaryValueData(DateTime.UtcNow, 55.0));
        server.Publish(Temp, new CanaryValueData(DateTime.UtcNow, 24.5));
        await WaitUntilAsync(() => canary.Sink.Of(sub, EmitKind.Update).Any(), "a live update");
        Assert.Equal(new[] { 24.5 }, canary.Sink.Of(sub, EmitKind.Update).Single().Col<DoubleColumn>("Value").Values);
        canary.Instance.Datasource.Unsubscribe(new[] { sub });
        await WaitUntilAsync(() => server.OpenStreams == 0, "the live stream to close");

        // Test: the web service version.
        var test = await TestAsync(module, Settings(server));
        Assert.True(test.Success, test.Summary);
        // Diagnostics may be null, so an empty array is joined instead, and the version may appear
        // in either the summary or a diagnostic.
        Assert.Contains("24.1.0", test.Summary + string.Join(",", test.Diagnostics?.Values ?? Array.Empty<string>()));
    }
}
