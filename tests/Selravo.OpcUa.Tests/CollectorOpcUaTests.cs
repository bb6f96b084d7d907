using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.OpcUa.Tests;

/// <summary>
/// The Collector's OPC UA plug-in, loaded by the Collector's own Program from its Plugins folder,
/// against the stand-in OPC UA server, sending to a Historian of its own.
/// </summary>
public sealed class CollectorOpcUaTests : IAsyncLifetime
{
    private PlantServer _plant = null!;
    private HistorianServer _historian = null!;
    private CollectorServer _collector = null!;
    private HttpClient _api = null!;

    public Task InitializeAsync()
    {
        _plant = new PlantServer();
        _historian = new HistorianServer();
        _collector = new CollectorServer(_historian.Port);
        _api = _collector.CreateClient();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        _api.Dispose();
        await _collector.DisposeAsync();
        await _historian.DisposeAsync();
        await _plant.DisposeAsync();
    }

    [Fact]
    public async Task Wildcard_topics_are_browsed_and_their_values_and_flattened_structures_reach_the_Historian_across_a_dropped_session()
    {
        // The connection test opens a session on the server at the URL, and says which field is wrong when none answers.
        var passed = await TestAsync(PlantServer.Url);
        Assert.True(passed["success"]!.GetValue<bool>(), passed.ToJsonString());
        var failed = await TestAsync("opc.tcp://localhost:4840/nowhere");
        Assert.False(failed["success"]!.GetValue<bool>());
        Assert.Contains("Url", failed.ToJsonString());

        var settings = JsonNode.Parse($$$"""
            {"Url":"{{{PlantServer.Url}}}","KeepAlivePeriod":200,"ReconnectPeriodMaximum":500,"AutoAcceptUntrusted":true,
             "Subscriptions":[{"Topics":["Plant.+.Temp","Plant.Line1.Motor","Plant.Line1.Level","Plant.Line1.Alarm","Plant.Line2.#"],"Interval":100,
               "TopicDefinition":"site.line","Fields":{"line":"[Topic:line]"}}]}
            """)!;
        var created = await _api.PostAsJsonAsync("/app/collectors", new
        {
            type = "OPCUA", name = "Plant", settings,
            historians = new[] { new { id = CollectorServer.HistorianId, dataset = "Plant" } },
        });
        created.EnsureSuccessStatusCode();
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        (await _api.PatchAsJsonAsync($"/app/collectors/{id}/active", new { active = true })).EnsureSuccessStatusCode();

        // "+" takes one level, "#" all below, and a display name holding a dot is one level.
        foreach (var tag in new[] { "Plant.Line1.Temp", "Plant.Line2.Temp", "Plant.Line2.Decibels.Raw" })
        {
            var values = await _historian.DataUntilAsync("Plant", tag, v => v.Count >= 3);
            Assert.True(values.Select(v => Convert.ToDouble(v.Value)).SequenceEqual(values.Select(v => Convert.ToDouble(v.Value)).Order()), "values grow");
            Assert.All(values, v => Assert.Equal(192, v.Quality));
        }

        // A structure is flattened into one tag per field; the status code gives the quality.
        var speed = await _historian.DataUntilAsync("Plant", "Plant.Line1.Motor.Speed", v => v.Count >= 2);
        Assert.All(speed, v => Assert.True(Convert.ToDouble(v.Value) >= 1500));
        await _historian.DataUntilAsync("Plant", "Plant.Line1.Motor.Mode", v => v.Any(x => Equals(x.Value, "Auto")));
        Assert.Equal(88, (await _historian.DataUntilAsync("Plant", "Plant.Line1.Level", v => v.Count >= 1))[0].Quality);
        Assert.Equal(16, (await _historian.DataUntilAsync("Plant", "Plant.Line1.Alarm", v => v.Count >= 1))[0].Quality);
        var preview = (await _api.GetFromJsonAsync<JsonObject>($"/app/collectors/{id}/preview"))!.ToJsonString();
        Assert.Contains("\"line\":\"Line2\"", preview);
        Assert.DoesNotContain("\"name\":\"Plant.Line1.Motor\"", preview);

        // The server goes away: the keep-alive fails, and once it is back the session carries on.
        _plant.TakeDown();
        await Poll.UntilAsync(async () => (await Status(id)).Contains("Lost the OPC UA session"), 15, "the dropped session to show");
        _plant.BringUp();
        var back = DateTime.UtcNow;
        await _historian.DataUntilAsync("Plant", "Plant.Line1.Temp", v => v.Any(x => x.Timestamp > back));
        await Poll.UntilAsync(async () => (await Status(id)).Contains("\"connection\":\"Connected\""), 15, "the session to be back");
    }

    private async Task<JsonObject> TestAsync(string url)
    {
        var response = await _api.PostAsJsonAsync("/app/plugins/OPCUA/test", new
        {
            settings = new { Url = url, AutoAcceptUntrusted = true, Subscriptions = new[] { new { Topics = new[] { "Plant.#" } } } },
        });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private async Task<string> Status(string id) =>
        (await _api.GetFromJsonAsync<JsonArray>("/app/collectors"))!.Single(c => c!["id"]!.GetValue<string>() == id)!["status"]!.ToJsonString();
}
