using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.Explorer.Tests;

/// <summary>
/// The Historian source plug-in through the Explorer's Program, against the Historian's own Program
/// on a loopback port in this process.
/// </summary>
public sealed class HistorianSourceTests(KestrelHistorianHost historian, ExplorerHost explorer)
    : IClassFixture<KestrelHistorianHost>, IClassFixture<ExplorerHost>
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    private readonly HttpClient _explorer = explorer.CreateClient();
    private readonly HttpClient _historian = historian.CreateClient();

    [Fact]
    public async Task A_trends_data_and_stats_are_read_from_the_historian_through_the_explorer()
    {
        var start = DateTime.UtcNow.AddMinutes(-10);
        var points = Enumerable.Range(0, 4).Select(i => new { t = start.AddMinutes(i), v = 10.0 + i, q = 192 }).ToArray();
        var write = await _historian.PostAsJsonAsync("/api/datasets/Plant/data", new Dictionary<string, object[]> { ["Line1.Temperature"] = points });
        Assert.Equal(HttpStatusCode.OK, write.StatusCode);

        var create = await _explorer.PostAsJsonAsync("/app/sources", new
        {
            type = ExplorerJobTests.HistorianType, name = "Plant historian", details = ExplorerJobTests.HistorianDetails(historian.HttpPort),
        });
        Assert.Equal(HttpStatusCode.Created, create.StatusCode);
        var sourceId = (await create.Content.ReadFromJsonAsync<JsonObject>())!["i"]!.GetValue<string>();

        var reference = Trends.Reference(sourceId, "Plant", "Line1.Temperature");
        var window = new { s = start.AddMinutes(-1), e = DateTime.UtcNow, r = new[] { reference } };

        // The source deploys in the background: read until it answers.
        var data = await Poll(async () =>
        {
            var response = await _explorer.PostAsJsonAsync("/app/data", new { window.s, window.e, window.r, p = 100 });
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadFromJsonAsync<JsonObject>();
            return body!["iv"]!.AsArray().Single()!["v"]!.AsArray() is { Count: > 0 } values ? values : null;
        });
        Assert.Equal([10.0, 11.0, 12.0, 13.0], data.Where(p => p!["v"] is not null).Select(p => p!["v"]!.GetValue<double>()));

        var stats = await _explorer.PostAsJsonAsync("/app/stats", window);
        Assert.Equal(HttpStatusCode.OK, stats.StatusCode);
        var item = (await stats.Content.ReadFromJsonAsync<JsonObject>())!["is"]!.AsArray().Single()!;
        Assert.Equal((10.0, 13.0, 11.5, 4L),
            (item["mn"]!.GetValue<double>(), item["mx"]!.GetValue<double>(), item["a"]!.GetValue<double>(), item["c"]!.GetValue<long>()));
    }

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
