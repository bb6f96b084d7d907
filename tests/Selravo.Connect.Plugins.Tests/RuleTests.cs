using System.Globalization;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Aveva.Historian;
using Selravo.Connect.Aveva.PiSystem;
using Selravo.Connect.CESMII.I3X;
using Selravo.Connect.InfoHub;
using Selravo.Connect.SelriTra.Historian;
using Selravo.Stubs.Connect;
using static Selravo.Connect.Plugins.Tests.ConnectHost;

namespace Selravo.Connect.Plugins.Tests;

/// <summary>The rules the plug-ins' jobs rest on: pushdown residuals, catalogue resolution, quality mapping.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Start of the UTC hour one hour back. At 14:37 UTC, AddHours(-1) gives 13:37, Date gives
    /// midnight, and adding Hour 13 gives 13:00. T0 is therefore between one and two hours old, so
    /// samples a few minutes after it stay inside a 03:00:00 lookback and none lies in the future.
    /// </summary>
    private static readonly DateTime T0 = DateTime.UtcNow.AddHours(-1).Date.AddHours(DateTime.UtcNow.AddHours(-1).Hour);

    private static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    [Fact]
    public async Task Pushdown_residual_keeps_what_the_source_does_not_apply()
    {
        // One tag, "speed", with four samples 10, 11, 12 and 13 at T0 plus 0, 1, 2 and 3 minutes.
        var data = new I3xData { Objects = { new I3xObject("speed", "speed", "Tag") } };
        data.Values["speed"] = Enumerable.Range(0, 4).Select(i => new I3xValue(10.0 + i, "Good", Iso(T0.AddMinutes(i)))).ToList();
        await using var server = await I3xStandIn.StartAsync(data);
        await using var i3x = await DeployAsync(new I3xPluginModule(), "r", new { BaseUrl = server.BaseAddress.ToString(), DefaultLookback = "03:00:00" });
        // Awaited before any read, so every Range below runs against a datasource that has already
        // been described.
        await i3x.DescribedAsync();

        // Timestamp bounds under AND go to the source (Lt is exclusive); Neq, other fields, sort, limit and skip stay.
        var notAt = Ts(PushdownCompareOp.Neq, T0.AddMinutes(2));
        var valueAbove = new ComparePredicate(PushdownCompareOp.Gt, Field("Value"), new DoubleLiteralExpr(5));
        var sort = new[] { new PushdownSortKey(Field("Value"), SortDirection.Desc) };
        // Worked case: Gte T0+1 and Lt T0+3 make the source window [T0+1, T0+3), which holds
        // minutes 1 and 2, values 11 and 12. The source applies none of the Neq on minute 2, the
        // Value filter, the descending sort, limit 10 or skip 1. So both rows come back unsorted
        // and unskipped, and all of those parts reappear in the residual.
        var pushdown = new PushdownRequest(new AndPredicate(new PushdownPredicate[]
            { Ts(PushdownCompareOp.Gte, T0.AddMinutes(1)), Ts(PushdownCompareOp.Lt, T0.AddMinutes(3)), notAt, valueAbove }), sort, 10, 1);
        var bounded = i3x.Range("r/speed", pushdown);
        Assert.Equal(new[] { 11.0, 12.0 }, bounded.Rows.Col<DoubleColumn>("Value").Values);
        Assert.Equal(new PushdownResidual(new AndPredicate(new PushdownPredicate[] { notAt, valueAbove }), sort, 10, 1), bounded.Residual);

        // A Timestamp bound under OR is no window: the default lookback is read and the whole OR stays.
        var either = Where(new OrPredicate(new PushdownPredicate[] { Ts(PushdownCompareOp.Gte, T0.AddMinutes(3)), valueAbove }));
        // With no window the read falls back to the three-hour lookback, which holds all four
        // samples.
        var unbounded = i3x.Range("r/speed", either);
        Assert.Equal(4, unbounded.Rows.RowCount);
        Assert.Equal(either.Predicate, unbounded.Residual.Predicate);

        // A subscription's ack hands back the same residual.
        var ack = i3x.Subscribe(Guid.NewGuid(), "r/speed", Where(Ts(PushdownCompareOp.Gt, T0), valueAbove));
        Assert.Equal(valueAbove, ack.Residual.Predicate);

        // A catalogue path applies nothing: Limit 0 answers the empty schema and the full residual.
        await using var pi = await DeployAsync(new PiSystemPluginModule(), "pi",
            new { BaseUrl = "http://127.0.0.1:9/", Topics = new Dictionary<string, object> { ["t"] = new { NameFilter = "X*" } } });
        // Limit 0 with the Value filter and no sort or skip. The catalogue read must return zero
        // rows under its three fixed columns and a residual equal to the whole request.
        var limitZero = new PushdownRequest(valueAbove, Array.Empty<PushdownSortKey>(), 0, null);
        var catalog = pi.Range("pi/t", limitZero);
        Assert.Equal(0, catalog.Rows.RowCount);
        Assert.Equal(new[] { "name", "description", "unit" }, catalog.Rows.Columns.Select(NameOf));
        Assert.Equal(PushdownResidual.From(limitZero), catalog.Residual);
    }

    [Fact]
    public async Task Catalogue_resolution_skips_blank_and_duplicate_topics_and_shares_one_template_per_source()
    {
        // Topic paths are operator-named; topics with the same source share one per-tag template; blanks are skipped.
        var cases = new (IConnectorPluginModule Module, object Settings, string Template)[]
        {
            (new PiSystemPluginModule(), new { BaseUrl = "http://127.0.0.1:9/", Topics = Topics("NameFilter", "Plant.*") }, "x/Plant.*/[Tag:path]"),
            (new CanaryPluginModule(), new { Host = "127.0.0.1", Port = 9, UseTls = false, Topics = Topics("NodePath", "Plant.*") }, "x/Plant.*/[Tag:path]"),
            (new AvevaHistorianPluginModule(), new { Server = "h", Topics = Topics("TagFilter", "Plant.*") }, "x/Plant.*/[Tag:path]"),
        };
        // Each plug-in gets the same three topics from Topics, under its own source setting name.
        foreach (var (module, settings, template) in cases)
        {
            await using var deployed = await DeployAsync(module, "x", settings);
            var descriptor = deployed.Instance.Datasource.Describe().Single();
            // Only a and b bind; the whitespace-only topic yields no path.
            Assert.Equal(new[] { "x/a", "x/b" }, descriptor.BindingPaths.OrderBy(p => p));
            // Because a and b name the same source, they share a single template built from the
            // prefix, that source and a Tag path segment.
            Assert.Equal(new[] { template }, descriptor.Templates);
            var ack = deployed.Subscribe(Guid.NewGuid(), "x/a");
            // These catalogue plug-ins refuse subscriptions, both on a named topic and on a path
            // shaped like the template.
            Assert.Equal(SubscriptionStatus.NotSupported, ack.Status);
            Assert.Equal(SubscriptionStatus.NotSupported, deployed.Subscribe(Guid.NewGuid(), "x/Other/T1").Status);
        }

        // InfoHub resolves references against the server: a repeated root gets its own path but no second template,
        // and a Tag is read only through a template of a resolved root.
        var hubData = new InfoHubData
        {
            ServerKeyToken = "k",
            Folders = { new InfoHubFolderData(1, "Plant") },
            Metrics = { new InfoHubMetricData(10, "Throughput", 1) },
            Measures = { new InfoHubMeasureData(100, "Flow", "Timestamp", "Retrieved", MetricId: 10) },
            TagData = { [100] = new() { new InfoHubValueData(T0, 1, 192) } },
        };
        await using var server = await InfoHubStandIn.StartAsync(hubData);
        // "site" and "again" name the same folder. Both get a binding path, but the folder yields
        // only one template.
        var references = new Dictionary<string, object>
        {
            ["site"] = new { Kind = "Folder", Id = 1 },
            ["again"] = new { Kind = "Folder", Id = 1 },
            ["flow"] = new { Kind = "Metric", Id = 10 },
        };
        await using var hub = await DeployAsync(new InfoHubPluginModule(), "ih", new
        {
            Host = "127.0.0.1", server.BaseAddress.Port, UseTls = false, ServerKeyToken = "k", References = references, DefaultLookback = "03:00:00",
        });
        var hubDescriptor = (await hub.DescribedAsync()).Single();
        Assert.Equal(new[] { "ih/again", "ih/flow", "ih/site" }, hubDescriptor.BindingPaths.OrderBy(p => p));
        Assert.Equal(new[] { "ih/Folder/1/[TagId:int]", "ih/Metric/10/[TagId:int]" }, hubDescriptor.Templates.OrderBy(t => t));
        // Reading the repeated root returns the single stored sample of tag 100.
        Assert.Equal(1, hub.Range("ih/again").Rows.RowCount);
        // Tag 100 is read through the template of the resolved metric 10.
        Assert.Equal(1, hub.Range("ih/Metric/10/100").Rows.RowCount);
        // Folder 2 is not among the references. The path reads nothing, and the predicate is
        // handed back in the residual instead of being consumed.
        var outside = hub.Range("ih/Folder/2/100", Where(Ts(PushdownCompareOp.Gte, T0)));
        Assert.Equal(0, outside.Rows.RowCount);
        Assert.NotNull(outside.Residual.Predicate);
    }

    [Fact]
    public async Task Quality_codes_are_clamped_and_missing_values_masked()
    {
        // Tag 100 holds three samples: quality 192 inside 0..255, 300 above it, and -5 below it,
        // the last with no value.
        var data = new InfoHubData
        {
            ServerKeyToken = "k",
            Folders = { new InfoHubFolderData(1, "Plant") },
            Metrics = { new InfoHubMetricData(10, "M", 1) },
            Measures = { new InfoHubMeasureData(100, "Flow", "Timestamp", "Retrieved", MetricId: 10) },
            TagData = { [100] = new() { new(T0, 1.5, 192), new(T0.AddMinutes(1), 2.5, 300), new(T0.AddMinutes(2), null, -5) } },
        };
        await using var server = await InfoHubStandIn.StartAsync(data);
        await using var hub = await DeployAsync(new InfoHubPluginModule(), "ih", new
        {
            Host = "127.0.0.1", server.BaseAddress.Port, UseTls = false, ServerKeyToken = "k",
            References = new Dictionary<string, object> { ["m"] = new { Kind = "Metric", Id = 10 } }, DefaultLookback = "03:00:00",
        });
        await hub.DescribedAsync();
        var rows = hub.Range("ih/Metric/10/100").Rows;
        // Quality is clamped to 0..255: 192 stays, 300 becomes 255 and -5 becomes 0.
        Assert.Equal(new[] { 192, 255, 0 }, rows.Col<IntColumn>("Quality").Values);
        // The missing value still yields a row; its Value is flagged in the null mask, not
        // dropped.
        Assert.Equal(new[] { false, false, true }, rows.Col<DoubleColumn>("Value").Nulls);
    }

    /// <summary>
    /// Builds three topics keyed a, b and blank: a and b share the given source, and blank holds a
    /// single space.
    /// </summary>
    private static Dictionary<string, object> Topics(string field, string source) => new()
    {
        ["a"] = new Dictionary<string, string> { [field] = source },
        ["b"] = new Dictionary<string, string> { [field] = source },
        ["blank"] = new Dictionary<string, string> { [field] = " " },
    };
}
