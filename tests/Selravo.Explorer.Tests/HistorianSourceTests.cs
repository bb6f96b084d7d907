/*
 * Runs the Explorer's Historian plug-in end to end against a Historian on a loopback port. Each
 * test writes samples straight into the Historian, registers it as an Explorer source, then reads
 * back through the Explorer's data, stats, CSV export, node browsing, connection test or SignalR
 * hub. Sources deploy in the background after creation, so the first read in each test retries
 * through Poll or a loop of its own, bounded by Patience. WriteAsync places samples one minute
 * apart from a whole-second start, which keeps the expected averages and bucket times exact. Both
 * hosts are shared class fixtures, so each test uses its own dataset and source name.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.WebUtilities;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Tests;

/// <summary>
/// The Historian source plug-in through the Explorer's Program, against the Historian's own Program
/// on a loopback port in this process.
/// </summary>
public sealed class HistorianSourceTests(KestrelHistorianHost historian, ExplorerHost explorer)
    : IClassFixture<KestrelHistorianHost>, IClassFixture<ExplorerHost>
{
    /// <summary>
    /// Upper bound on every wait, both for background deployment and for live delivery.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    private readonly HttpClient _explorer = explorer.CreateClient();
    private readonly HttpClient _historian = historian.CreateClient();

    [Fact]
    public async Task A_trends_data_and_stats_are_read_from_the_historian_through_the_explorer()
    {
        // Four samples a minute apart: 10 at start, 11 at +1 min, 12 at +2 min and 13 at +3 min.
        var start = await WriteAsync("Plant", "Line1.Temperature", 10, 11, 12, 13);
        var sourceId = await AddSourceAsync("Plant historian");

        var reference = Trends.Reference(sourceId, "Plant", "Line1.Temperature");
        // Each value holds for a minute inside the window: the time-weighted average is the plain one.
        var window = new { s = start, e = start.AddMinutes(4), r = new[] { reference } };

        // A bucket that one sample falls in carries that sample as it is.
        var data = await ReadDataAsync(window.s, window.e, reference, points: 100);
        // With 100 points over four minutes, no bucket holds more than one sample, so the raw
        // values come back in order.
        Assert.Equal([10.0, 11.0, 12.0, 13.0], data.Select(p => p!["v"]!.GetValue<double>()));

        var stats = await _explorer.PostAsJsonAsync("/app/stats", window);
        Assert.Equal(HttpStatusCode.OK, stats.StatusCode);
        // The window has one reference, so the answer's array must hold exactly one item.
        var item = (await stats.Content.ReadFromJsonAsync<JsonObject>())!["is"]!.AsArray().Single()!;
        // Minimum 10 and maximum 13. The average is (10+11+12+13)/4 = 11.5 because each value
        // holds one minute of the four, and the count is 4 samples.
        Assert.Equal((10.0, 13.0, 11.5, 4L),
            (item["mn"]!.GetValue<double>(), item["mx"]!.GetValue<double>(), item["a"]!.GetValue<double>(), item["c"]!.GetValue<long>()));
    }

    [Fact]
    public async Task Downsampled_buckets_carry_their_minimum_maximum_and_time_weighted_average()
    {
        var start = await WriteAsync("Downsampled", "Flow", 10, 11, 12, 13);
        var sourceId = await AddSourceAsync("Downsampling historian");
        var reference = Trends.Reference(sourceId, "Downsampled", "Flow");

        // Two buckets of two minutes, two samples each, every sample held for a minute.
        var buckets = await ReadDataAsync(start, start.AddMinutes(4), reference, points: 2);

        // The first bucket, from start to +2 min, gives min 10, max 11 and average (10+11)/2 =
        // 10.5. The second, from +2 min, gives 12, 13 and 12.5. Bucket times are compared in UTC.
        Assert.Equal([(start, 10.0, 11.0, 10.5), (start.AddMinutes(2), 12.0, 13.0, 12.5)], buckets.Select(b => (
            b!["t"]!.GetValue<DateTime>().ToUniversalTime(), b["mn"]!.GetValue<double>(), b["mx"]!.GetValue<double>(), b["a"]!.GetValue<double>())));
    }

    [Fact]
    public async Task A_raw_csv_export_opens_with_the_sample_at_its_start()
    {
        // Two samples: 10 at start and 11 one minute later.
        var start = await WriteAsync("Raw", "Pressure", 10, 11);
        var sourceId = await AddSourceAsync("Raw historian");
        var reference = Trends.Reference(sourceId, "Raw", "Pressure");

        // The window opens on the second sample: its row carries 11, not the 10 in force before it.
        var from = start.AddMinutes(1);
        // One column, c1, titled Pressure for the reference, and one request for the minute that
        // begins on the second sample.
        var export = new
        {
            headers = new[] { new { id = "c1", title = "Pressure", r = reference } },
            requests = new[] { new { r = new[] { reference }, start = from, end = from.AddMinutes(1) } },
        };
        // The source deploys in the background: wait until it serves the window, then export it.
        await ReadDataAsync(from, from.AddMinutes(1), reference, points: 100);
        var csv = await (await _explorer.PostAsJsonAsync("/app/table/export/csv", export)).Content.ReadAsStringAsync();

        // The header is Timestamp followed by each column title. The row's time is formatted to
        // milliseconds, and line endings are normalised so the comparison holds on any platform.
        Assert.Equal($"Timestamp,Pressure\n{from:yyyy-MM-dd HH:mm:ss.fff},11\n", csv.ReplaceLineEndings("\n"));
    }

    [Fact]
    public async Task The_historian_sources_nodes_are_browsed_and_its_connection_is_tested()
    {
        // A single sample is enough to make the dataset and its tag exist.
        await WriteAsync("Browsed", "Pump.Speed", 1);
        var sourceId = await AddSourceAsync("Browsed historian");

        // The source deploys in the background: browse until the dataset shows.
        var roots = await Poll(async () =>
        {
            var response = await _explorer.GetAsync($"/app/sources/{sourceId}/nodes");
            var nodes = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonArray>() : null;
            // Returning null makes Poll try again, both on an error status and while the dataset
            // is missing from the roots.
            return nodes?.Any(n => n!["text"]!.GetValue<string>() == "Browsed") == true ? nodes : null;
        });
        var dataset = roots.Single(n => n!["text"]!.GetValue<string>() == "Browsed")!["id"]!.GetValue<string>();
        // A node id travels base64url-encoded in its route segment; one that is not is refused.
        var encoded = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(dataset));
        // Each child carries its tag both as its text and as its binding's item, the same key that
        // Trends.Reference puts in a reference.
        var children = await _explorer.GetFromJsonAsync<JsonArray>($"/app/sources/{sourceId}/nodes/{encoded}/children");
        Assert.Contains(children!, n => n!["text"]!.GetValue<string>() == "Pump.Speed" && n["binding"]!["item"]!.GetValue<string>() == "Pump.Speed");
        // The segment decodes to "%%%", which is not base64url, so the request is refused with
        // 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _explorer.GetAsync($"/app/sources/{sourceId}/nodes/%25%25%25/children")).StatusCode);

        // The test endpoint takes the settings directly: the Historian's live port succeeds, while
        // a free port fails and lists errors.
        var reached = await TestConnectionAsync(ExplorerJobTests.HistorianDetails(historian.HttpPort));
        Assert.True(reached["success"]!.GetValue<bool>(), reached.ToJsonString());
        var unreached = await TestConnectionAsync(ExplorerJobTests.HistorianDetails(KestrelHistorianHost.FreeLoopbackPort()));
        Assert.False(unreached["success"]!.GetValue<bool>());
        Assert.NotEmpty(unreached["errors"]!.AsArray());
    }

    [Fact]
    public async Task A_live_value_written_to_the_historian_reaches_a_hub_subscriber()
    {
        await WriteAsync("Live", "Level", 1);
        var sourceId = await AddSourceAsync("Live historian");
        var reference = Trends.Reference(sourceId, "Live", "Level");

        // The hub lives on the in-memory test server, so connections must use that server's
        // handler, and long polling is the transport that works through it.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(explorer.Server.BaseAddress, "/app/subscribe"), options =>
            {
                options.HttpMessageHandlerFactory = _ => explorer.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // The channel is unbounded, so the callback's TryWrite succeeds and no update is dropped
        // while the loop below is busy writing.
        var received = Channel.CreateUnbounded<(ItemReference Item, TVQ Value)>();
        hub.On<ItemReference, TVQ>("OnDataChanged", (item, tvq) => received.Writer.TryWrite((item, tvq)));
        await hub.StartAsync();

        // The source deploys in the background: subscribe until it takes the subscription.
        using var cts = new CancellationTokenSource(Patience);
        // Each HubException raised before Patience runs out is followed by a 100 ms pause and
        // another try. After that, the filter lets the exception through and the test fails.
        while (true)
        {
            try { await hub.InvokeAsync("Subscribe", reference, cts.Token); break; }
            catch (HubException) when (!cts.IsCancellationRequested) { await Task.Delay(100, cts.Token); }
        }

        // Values keep coming until one written after the subscription arrives.
        var value = 0.0;
        // Each round writes 42.5 at the current time, then waits up to a second for one update.
        // Older values, such as the 1 written first, don't end the loop, and a silent second just
        // leads to another write.
        while (value != 42.5)
        {
            await _historian.PostAsJsonAsync("/api/datasets/Live/data", new Dictionary<string, object[]>
            {
                ["Level"] = [new { t = DateTime.UtcNow, v = 42.5, q = 192 }],
            }, cts.Token);
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            wait.CancelAfter(TimeSpan.FromSeconds(1));
            try
            {
                var (item, tvq) = await received.Reader.ReadAsync(wait.Token);
                // Whatever its value, every update must come from this source and this tag.
                Assert.Equal((sourceId, "Level"), (item.Id, item.Binding.GetProperty("item").GetString()));
                // A missing value counts as 0, which keeps the loop going.
                value = tvq.Value ?? 0;
            }
            catch (OperationCanceledException) when (!cts.IsCancellationRequested) { }
        }

        await hub.InvokeAsync("Unsubscribe", reference, cts.Token);
    }

    /// <summary>Writes one value a minute from a whole-second start ten minutes ago; returns the start.</summary>
    private async Task<DateTime> WriteAsync(string dataset, string tag, params double[] values)
    {
        // Whole seconds: the Historian keeps no finer time than its own resolution.
        var now = DateTime.UtcNow;
        // Subtracting the ticks past the last whole second truncates the time. For 12:34:56.789
        // UTC the start becomes 12:24:56.000.
        var start = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddMinutes(-10);
        // Sample i sits i minutes after start, and every point carries quality 192.
        var points = values.Select((v, i) => new { t = start.AddMinutes(i), v, q = 192 }).ToArray();
        var write = await _historian.PostAsJsonAsync($"/api/datasets/{dataset}/data", new Dictionary<string, object[]> { [tag] = points });
        Assert.Equal(HttpStatusCode.OK, write.StatusCode);
        return start;
    }

    private async Task<string> AddSourceAsync(string name)
    {
        var create = await _explorer.PostAsJsonAsync("/app/sources", new
        {
            type = ExplorerJobTests.HistorianType, name, details = ExplorerJobTests.HistorianDetails(historian.HttpPort),
        });
        Assert.Equal(HttpStatusCode.Created, create.StatusCode);
        // The new source's id is read from the create answer's "i" key.
        return (await create.Content.ReadFromJsonAsync<JsonObject>())!["i"]!.GetValue<string>();
    }

    /// <summary>Reads a reference's values, polling while the source still deploys in the background.</summary>
    private Task<JsonArray> ReadDataAsync(DateTime start, DateTime end, ItemReference reference, int points) => Poll(async () =>
    {
        var response = await _explorer.PostAsJsonAsync("/app/data", new { s = start, e = end, r = new[] { reference }, p = points });
        // Both a failed answer and an empty value list return null, so Poll tries again.
        if (!response.IsSuccessStatusCode) return null;
        var body = await response.Content.ReadFromJsonAsync<JsonObject>();
        // Returns the values of the single reference, or null while it has none.
        return body!["iv"]!.AsArray().SingleOrDefault()?["v"]!.AsArray() is { Count: > 0 } values ? values : null;
    });

    private async Task<JsonObject> TestConnectionAsync(JsonObject settings)
    {
        // The settings travel in the body with an empty instanceId.
        var response = await _explorer.PostAsJsonAsync($"/app/plugins/{ExplorerJobTests.HistorianType}/test", new { settings, instanceId = "" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    /// <summary>
    /// Returns the first non-null result, trying every 100 ms, and throws once a null arrives after
    /// the deadline. A read that throws ends the poll at once.
    /// </summary>
    private static async Task<JsonArray> Poll(Func<Task<JsonArray?>> read)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            if (await read() is { } found) return found;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The Explorer read nothing from the Historian in time.");
            await Task.Delay(100);
        }
    }
}
