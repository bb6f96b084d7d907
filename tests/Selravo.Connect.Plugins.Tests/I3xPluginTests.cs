using System.Globalization;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.CESMII.I3X;
using Selravo.Stubs.Connect;
using static Selravo.Connect.Plugins.Tests.ConnectHost;

namespace Selravo.Connect.Plugins.Tests;

public sealed class I3xPluginTests
{
    /// <summary>
    /// The whole hour that starts between 30 and 90 minutes before now; at 14:10 UTC it is 13:00,
    /// and at 14:40 UTC it is 14:00. Even T0 plus five minutes therefore lies in the past.
    /// </summary>
    private static readonly DateTime T0 = DateTime.UtcNow.AddMinutes(-30).Date.AddHours(DateTime.UtcNow.AddMinutes(-30).Hour);

    /// <summary>
    /// The invariant culture keeps the millisecond format with its trailing Z the same on every
    /// machine.
    /// </summary>
    private static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static I3xData Data() => new()
    {
        ServerName = "Line 4",
        ServerVersion = "2.1",
        SpecVersion = "1.0",
        Objects =
        {
            new I3xObject("pump1", "Pump 1", "Pump", IsComposition: true),
            new I3xObject("pump1.speed", "speed", "Tag", ParentId: "pump1"),
            new I3xObject("pump1.state", "state", "Tag", ParentId: "pump1"),
        },
        Values =
        {
            ["pump1.speed"] = new()
            {
                new I3xValue(10.5, "Good", Iso(T0)),
                new I3xValue(11.0, "Good", Iso(T0.AddMinutes(1))),
                new I3xValue(12.5, "Uncertain", Iso(T0.AddMinutes(2))),
                new I3xValue(13.0, "Good", Iso(T0.AddMinutes(3))),
            },
            ["pump1.state"] = new() { new I3xValue("Running", "Good", Iso(T0.AddMinutes(1))) },
        },
    };

    [Fact]
    public async Task Catalogue_range_with_pushdown_live_updates_over_sse_and_test()
    {
        await using var server = await I3xStandIn.StartAsync(Data());
        // TypeElementId Tag selects the two child objects and leaves out the pump itself.
        var settings = new { BaseUrl = server.BaseAddress.ToString(), TypeElementId = "Tag" };
        var module = new I3xPluginModule();
        await using var i3x = await DeployAsync(module, "i3x1", settings);

        // Catalogue: one binding path per Tag object.
        var descriptor = (await i3x.DescribedAsync()).Single();
        // Sorted first, so the test does not depend on the order the descriptor lists the paths
        // in.
        Assert.Equal(new[] { "i3x1/pump1.speed", "i3x1/pump1.state" }, descriptor.BindingPaths.OrderBy(p => p));

        // Range read: the Timestamp bounds go to the server, the rest stays for Atlas.
        var valueFilter = new ComparePredicate(PushdownCompareOp.Gt, Field("Value"), new DoubleLiteralExpr(11));
        // Three predicates: two Timestamp bounds and Value greater than 11.
        var range = i3x.Range("i3x1/pump1.speed", Where(Ts(PushdownCompareOp.Gte, T0.AddMinutes(1)), Ts(PushdownCompareOp.Lte, T0.AddMinutes(2)), valueFilter));
        Assert.Equal(2, range.Rows.RowCount);
        // 11.0 is kept although it is not greater than 11, which shows the value filter was not
        // applied in this read.
        Assert.Equal(new[] { 11.0, 12.5 }, range.Rows.Col<DoubleColumn>("Value").Values);
        Assert.Equal(new[] { "Good", "Uncertain" }, range.Rows.Col<StringColumn>("Quality").Values);
        Assert.Equal(new[] { T0.AddMinutes(1).Ticks, T0.AddMinutes(2).Ticks }, range.Rows.Col<DateTimeColumn>("Timestamp").Ticks);
        // The residual is exactly the value filter, which is left for Atlas to apply.
        Assert.Equal(valueFilter, range.Residual.Predicate);

        // Live: the current value as the snapshot, then what the server streams.
        var sub = Guid.NewGuid();
        Assert.Equal(SubscriptionStatus.Active, i3x.Subscribe(sub, "i3x1/pump1.speed").Status);
        await WaitUntilAsync(() => i3x.Sink.Has(sub, SubscriptionStatus.SnapshotComplete), "the snapshot");
        Assert.Equal(new[] { 13.0 }, i3x.Sink.Of(sub, EmitKind.Snapshot).Single().Col<DoubleColumn>("Value").Values);
        await WaitUntilAsync(() => server.OpenStreams == 1, "the SSE stream to open");
        // An update for another object is sent first; the single update below carries only speed's
        // 14.5.
        server.Publish("pump1.state", new I3xValue("Stopped", "Good", Iso(T0.AddMinutes(5))));
        server.Publish("pump1.speed", new I3xValue(14.5, "Good", Iso(T0.AddMinutes(5))));
        await WaitUntilAsync(() => i3x.Sink.Of(sub, EmitKind.Update).Any(), "an update");
        var update = i3x.Sink.Of(sub, EmitKind.Update).Single();
        Assert.Equal(new[] { 14.5 }, update.Col<DoubleColumn>("Value").Values);

        // Test: the server's identity and the object count.
        var test = await TestAsync(module, settings);
        Assert.True(test.Success, test.Summary);
        // The count is 2 although the data holds three objects, which matches the two objects of
        // type Tag that these settings select.
        Assert.Equal("2", test.Diagnostics!["objects"]);
        Assert.Contains("Line 4", test.Summary);
    }

    [Fact]
    public async Task Composite_objects_expand_to_leaf_paths_or_to_columns_and_columns_are_range_only()
    {
        await using var server = await I3xStandIn.StartAsync(Data());
        var module = new I3xPluginModule();

        // The block ends before the second deployment, so the leaf instance is disposed first;
        // both instances come from one module object.
        await using (var leaves = await DeployAsync(module, "leaf", new { BaseUrl = server.BaseAddress.ToString(), TypeElementId = "Pump", Expansion = "LeafPaths" }))
        {
            var paths = (await leaves.DescribedAsync()).Single().BindingPaths;
            // With LeafPaths, each child of the Pump object gets its own path, joined to the
            // parent by a slash.
            Assert.Equal(new[] { "leaf/pump1/speed", "leaf/pump1/state" }, paths.OrderBy(p => p));
            var rows = leaves.Range("leaf/pump1/state", Where(Ts(PushdownCompareOp.Gte, T0))).Rows;
            // A lower bound alone is enough here; state's only value, at T0 plus one minute, is
            // returned.
            Assert.Equal(new[] { "Running" }, rows.Col<StringColumn>("Value").Values);
        }

        await using var columns = await DeployAsync(module, "cols", new { BaseUrl = server.BaseAddress.ToString(), TypeElementId = "Pump", Expansion = "CompositeColumns" });
        Assert.Equal(new[] { "cols/pump1" }, (await columns.DescribedAsync()).Single().BindingPaths);
        // The rows are the union of the children's timestamps in the window: T0 from speed alone
        // and T0 plus one minute from both, hence two rows.
        var composite = columns.Range("cols/pump1", Where(Ts(PushdownCompareOp.Gte, T0), Ts(PushdownCompareOp.Lte, T0.AddMinutes(1)))).Rows;
        Assert.Equal(2, composite.RowCount);
        var speed = composite.Col<DoubleColumn>("speed");
        var state = composite.Col<StringColumn>("state");
        Assert.Equal(new[] { 10.5, 11.0 }, speed.Values);
        // state has no value at T0, so its first cell is null.
        Assert.Equal(new[] { true, false }, state.Nulls);
        Assert.Equal("Running", state.Values[1]);

        var ack = columns.Subscribe(Guid.NewGuid(), "cols/pump1");
        // Neither a composite-columns path nor a path that names no object can be subscribed.
        Assert.Equal(SubscriptionStatus.NotSupported, ack.Status);
        Assert.Equal(SubscriptionStatus.NotSupported, columns.Subscribe(Guid.NewGuid(), "cols/nothing").Status);
    }

    [Fact]
    public async Task Unknown_paths_and_unreachable_servers_keep_the_full_residual_or_fail_the_test()
    {
        await using var server = await I3xStandIn.StartAsync(Data());
        var module = new I3xPluginModule();
        // These settings carry no TypeElementId. DescribedAsync waits for the catalogue, so the
        // empty read that follows concerns an unknown path, not a catalogue still loading.
        await using var i3x = await DeployAsync(module, "i3x1", new { BaseUrl = server.BaseAddress.ToString() });
        await i3x.DescribedAsync();

        var pushdown = Where(Ts(PushdownCompareOp.Gte, T0), new ComparePredicate(PushdownCompareOp.Eq, Field("Quality"), new StringLiteralExpr("Good")));
        var unknown = i3x.Range("i3x1/missing", pushdown);
        Assert.Equal(0, unknown.Rows.RowCount);
        // Nothing is consumed for an unknown path, so the residual equals the whole request, its
        // Timestamp bound included.
        Assert.Equal(PushdownResidual.From(pushdown), unknown.Residual);

        // An inverted window reads nothing but still strips the Timestamp bounds it understood.
        var inverted = i3x.Range("i3x1/pump1.speed", Where(Ts(PushdownCompareOp.Gte, T0.AddMinutes(2)), Ts(PushdownCompareOp.Lt, T0)));
        Assert.Equal(0, inverted.Rows.RowCount);
        Assert.Null(inverted.Residual.Predicate);

        // A BaseUrl with the ftp scheme is refused, and the error names the BaseUrl field.
        var refused = await TestAsync(module, new { BaseUrl = "ftp://example/i3x" });
        Assert.False(refused.Success);
        Assert.Equal("BaseUrl", refused.Errors.Single().Field);

        await server.DisposeAsync();
        var down = await TestAsync(module, new { BaseUrl = server.BaseAddress.ToString() });
        Assert.False(down.Success);
        Assert.Equal("Connectivity", down.Errors.Single().Criterion);
    }
}
