/*
 * Drives the Collector's HTTP API through a whole instance lifecycle and checks simulated data end
 * to end. Every test works through the shared fixture's client and its helpers that start an
 * instance, poll the Historian and wait for a stop. The first test walks the plug-in catalogue,
 * creates an instance, edits and resets it, and deletes it. The other two run the Simulator into
 * the Historian: once straight through, and once with the Historian down so that data must wait in
 * files and be delivered later.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace Selravo.Collector.Tests;

/// <summary>
/// Joining the shared collection means every class in it uses one CollectorFixture instance, and
/// xUnit does not run them in parallel.
/// </summary>
[Collection(CollectorCollection.Name)]
public sealed class CollectorJobTests(CollectorFixture fixture)
{
    private HttpClient Api => fixture.Api;

    [Fact]
    public async Task Instances_are_created_configured_reset_and_removed_against_the_plugin_catalogue()
    {
        // The catalogue lists the four plug-ins built beside the Collector, with their schemas.
        var plugins = (await Api.GetFromJsonAsync<JsonArray>("/app/plugins"))!.Select(p => p!.AsObject())
            .ToDictionary(p => p["typeName"]!.GetValue<string>());
        // xUnit's Superset takes the expected subset first, so other plug-ins may be listed as
        // well; only these four must be.
        Assert.Superset(new HashSet<string> { "Simulator", "Telegraf", "MQTT", "SparkplugB" }, plugins.Keys.ToHashSet());
        Assert.True(plugins["Simulator"]["supportsReset"]!.GetValue<bool>());
        Assert.True(plugins["MQTT"]["supportsTest"]!.GetValue<bool>());
        Assert.Contains("Backfill", await Api.GetStringAsync("/app/plugins/Simulator/schema"));

        // A new instance without settings starts from the plug-in's first example.
        var created = await Api.PostAsJsonAsync("/app/collectors", new { type = "Simulator", name = "Crud" });
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        // Backfill is 1 here only because no settings were sent; this is the value that the reset
        // further down must bring back.
        Assert.Equal(1, (await Settings(id))["Backfill"]!.GetValue<int>());
        Assert.Contains("Backfill", await Api.GetStringAsync($"/app/collectors/{id}/settings/schema"));

        // Edited settings, record and links are kept; a reset brings back the example.
        Assert.Equal(HttpStatusCode.NoContent, (await Api.PutAsync($"/app/collectors/{id}/settings",
            JsonContent.Create(new { Backfill = 5 }))).StatusCode);
        Assert.Equal(5, (await Settings(id))["Backfill"]!.GetValue<int>());
        Assert.Equal(HttpStatusCode.NoContent, (await Api.PutAsJsonAsync($"/app/collectors/{id}",
            new { name = "Crud renamed", description = "edited" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Api.PutAsJsonAsync($"/app/collectors/{id}/historians",
            new { historians = new[] { new { id = fixture.HistorianId, dataset = "CrudSet" } } })).StatusCode);
        // Each edit lands through a reload of its own config file, so the row is read until both have.
        JsonNode row = null!;
        // The third argument labels the wait, and 10 is the limit that Poll is given.
        await Poll.UntilAsync(async () =>
        {
            // Single throws if the id is missing or listed twice, and Poll catches neither case.
            row = (await Api.GetFromJsonAsync<JsonArray>("/app/collectors"))!.Single(c => c!["id"]!.GetValue<string>() == id)!;
            return row["description"]?.GetValue<string>() == "edited" && row["historians"]?.AsArray().Count == 1;
        }, 10, "the edits to be reloaded");
        // This test never switches the instance on, so active must still read false after the
        // edits.
        Assert.Equal(("Crud renamed", "edited", false), (row["name"]!.GetValue<string>(), row["description"]!.GetValue<string>(), row["active"]!.GetValue<bool>()));
        Assert.Equal("CrudSet", row["historians"]![0]!["dataset"]!.GetValue<string>());
        // After the edit above Backfill is 5; resetting to the "lines" example must bring it back
        // to 1.
        Assert.Equal(HttpStatusCode.NoContent, (await Api.PostAsync($"/app/collectors/{id}/settings/reset?example=lines", null)).StatusCode);
        Assert.Equal(1, (await Settings(id))["Backfill"]!.GetValue<int>());

        // The historian catalogue shows the linked Historian, never a secret.
        var historian = (await Api.GetFromJsonAsync<JsonArray>("/app/historians"))!.Single(h => h!["id"]!.GetValue<string>() == fixture.HistorianId)!;
        // The catalogue entry must carry the port of the Historian that the fixture runs.
        Assert.Equal(fixture.Historian.Port, historian["port"]!.GetValue<int>());

        Assert.Equal(HttpStatusCode.NoContent, (await Api.DeleteAsync($"/app/collectors/{id}")).StatusCode);
        Assert.DoesNotContain(await Api.GetFromJsonAsync<JsonArray>("/app/collectors"), c => c!["id"]!.GetValue<string>() == id);
        // A second delete of the same id is answered with NotFound rather than success.
        Assert.Equal(HttpStatusCode.NotFound, (await Api.DeleteAsync($"/app/collectors/{id}")).StatusCode);
    }

    [Fact]
    public async Task Simulator_backfills_its_sequences_into_the_Historian_and_stops_when_switched_off()
    {
        // Two lines from one sequence stepping 1, 2, 1, ... every half hour, backfilled over the past day.
        var settings = JsonNode.Parse("""
            {"Backfill":1,"Sequences":{"Lines":{"Map":[{"Name":"Line","Data":"1-2"}],
              "Steps":[{"Value":"1","Duration":"30"},{"Value":"2","Duration":"30"}],
              "Tags":[{"Name":"Line[Line].Speed","Values":["step"]}]}}}
            """)!;
        // The fourth argument is the dataset, and the Historian reads below are made against that
        // dataset.
        var id = await fixture.StartCollectorAsync("Simulator", "Simulated", settings, "SimJob");

        foreach (var tag in new[] { "Line1.Speed", "Line2.Speed" })
        {
            // Steps of 30 minutes over a one-day backfill give 24 × 60 / 30 = 48 readings per
            // line, so the wait stops once a full day is in.
            var values = await fixture.HistorianDataUntilAsync("SimJob", tag, v => v.Count >= 48);
            Assert.All(values, v => Assert.Contains(Convert.ToDouble(v.Value), new[] { 1.0, 2.0 }));
            // The bound is 23 hours rather than 24, which leaves a margin for the time the test
            // itself takes.
            Assert.True(values.Min(v => v.Timestamp) < DateTime.UtcNow.AddHours(-23), "the past day is backfilled");
        }

        // Switched off, the supervisor stops the instance.
        (await Api.PatchAsJsonAsync($"/app/collectors/{id}/active", new { active = false })).EnsureSuccessStatusCode();
        await fixture.StoppedAsync(id);
    }

    [Fact]
    public async Task Data_for_a_Historian_that_is_down_is_kept_in_files_and_delivered_once_it_is_up()
    {
        var settings = JsonNode.Parse("""
            {"Backfill":1,"Sequences":{"Buffered":{"Map":[{"Name":"Unit","Data":"1"}],"Steps":[{"Value":"1","Duration":"30"},{"Value":"2","Duration":"30"}],
              "Tags":[{"Name":"Unit[Unit].Value","Values":["step"]}]}}}
            """)!;
        // The instance is linked to LaterHistorianId, and no Historian is listening for it until
        // the server below is started.
        var id = await fixture.StartCollectorAsync("Simulator", "Buffered", settings, "LaterSet", fixture.LaterHistorianId);

        // The first send fails: the client's store-and-forward files appear under the instance's folder.
        var folder = Path.Combine(fixture.Collector.DataPath, id, fixture.LaterHistorianId);
        // The folder is checked first because EnumerateFiles throws on a folder that does not
        // exist yet.
        await Poll.UntilAsync(() => Task.FromResult(Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.faulted").Any()),
            30, "store-and-forward files");

        // This server is started only after the faulted files are seen, on fixture.LaterPort,
        // where the buffered data is expected to arrive. `await using` disposes it at the end of
        // the method, after the instance has stopped.
        await using var later = new HistorianServer(fixture.LaterPort);
        var values = await CollectorFixture.HistorianDataUntilAsync(later.Port, "LaterSet", "Unit1.Value", v => v.Count >= 48);
        Assert.True(values.Min(v => v.Timestamp) < DateTime.UtcNow.AddHours(-23), "the whole backfill is delivered");
        // Delivered, the files are removed so that a restart sends nothing twice.
        await Poll.UntilAsync(() => Task.FromResult(!Directory.EnumerateFiles(folder).Any()), 15, "the files to be removed");

        (await Api.PatchAsJsonAsync($"/app/collectors/{id}/active", new { active = false })).EnsureSuccessStatusCode();
        await fixture.StoppedAsync(id);
    }

    private async Task<JsonObject> Settings(string id) =>
        (await Api.GetFromJsonAsync<JsonObject>($"/app/collectors/{id}/settings"))!["Settings"]!.AsObject();
}
