using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Tests;

/// <summary>
/// One Historian, one Collector linked to it and a Mosquitto broker, shared by the tests of the
/// collection. Each test makes its own collector instances writing to datasets of its own.
/// </summary>
public sealed class CollectorFixture : IAsyncLifetime
{
    public HistorianServer Historian { get; private set; } = null!;
    public CollectorServer Collector { get; private set; } = null!;
    private readonly Lazy<MosquittoBroker> _broker = new(() => new MosquittoBroker());

    /// <summary>Started by the first test that needs it.</summary>
    public MosquittoBroker Broker => _broker.Value;
    public HttpClient Api { get; private set; } = null!;
    /// <summary>The catalogue entry of the running Historian.</summary>
    public string HistorianId => "hst_00000a";

    /// <summary>A catalogue entry for a Historian that is down until a test starts it on <see cref="LaterPort"/>.</summary>
    public string LaterHistorianId => "hst_00000b";
    public int LaterPort { get; } = Loopback.FreePort();

    public async Task InitializeAsync()
    {
        try
        {
            Start();
        }
        catch
        {
            // xunit does not dispose a fixture whose start failed.
            await DisposeAsync();
            throw;
        }
    }

    private void Start()
    {
        Historian = new HistorianServer();
        // The historian catalogue is laid down before the start: edits of historians.config and
        // collectors.config in quick succession would race the two files' reloads.
        Collector = new CollectorServer(new Dictionary<string, string>
        {
            ["historians.config"] = new JsonObject
            {
                ["version"] = "2.0.0",
                ["historians"] = new JsonObject
                {
                    [HistorianId] = Catalogued("Main", Historian.Port),
                    [LaterHistorianId] = Catalogued("Later", LaterPort),
                },
            }.ToJsonString(),
        });
        Api = Collector.CreateClient();

        static JsonObject Catalogued(string name, int port) => new()
        {
            ["name"] = name,
            ["config"] = new JsonObject { ["host"] = "127.0.0.1", ["port"] = port, ["useTls"] = false, ["auth"] = new JsonObject { ["mode"] = "Off" } },
        };
    }

    public async Task DisposeAsync()
    {
        Api?.Dispose();
        try
        {
            if (Collector is not null) await Collector.DisposeAsync();
        }
        finally
        {
            try
            {
                if (Historian is not null) await Historian.DisposeAsync();
            }
            finally
            {
                if (_broker.IsValueCreated) await _broker.Value.DisposeAsync();
            }
        }
    }

    /// <summary>Adds an instance of <paramref name="type"/> sending to <paramref name="dataset"/>, and switches it on.</summary>
    public async Task<string> StartCollectorAsync(string type, string name, JsonNode settings, string dataset, string? historianId = null)
    {
        var created = await Api.PostAsJsonAsync("/app/collectors", new
        {
            type, name, settings,
            historians = new[] { new { id = historianId ?? HistorianId, dataset } },
        });
        created.EnsureSuccessStatusCode();
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        (await Api.PatchAsJsonAsync($"/app/collectors/{id}/active", new { active = true })).EnsureSuccessStatusCode();
        return id;
    }

    /// <summary>Waits until the supervisor has stopped an instance that was switched off.</summary>
    public Task StoppedAsync(string id) => Poll.UntilAsync(async () =>
    {
        var row = (await Api.GetFromJsonAsync<JsonArray>("/app/collectors"))!.Single(c => c!["id"]!.GetValue<string>() == id)!;
        var preview = await Api.GetFromJsonAsync<JsonObject>($"/app/collectors/{id}/preview");
        return row["status"]!["state"]!.GetValue<string>() == "Disabled" && !preview!["isActive"]!.GetValue<bool>();
    }, 15, $"{id} to stop");

    /// <summary>The instance's preview: tag name to its entry (fields, lastValue, ...).</summary>
    public async Task<Dictionary<string, JsonObject>> PreviewAsync(string id)
    {
        var response = await Api.GetAsync($"/app/collectors/{id}/preview");
        if (!response.IsSuccessStatusCode) return [];
        var preview = await response.Content.ReadFromJsonAsync<JsonObject>();
        return preview!["tags"]!.AsArray().Select(t => t!.AsObject()).ToDictionary(t => t["name"]!.GetValue<string>());
    }

    /// <summary>Polls the preview until <paramref name="done"/> holds.</summary>
    public async Task<Dictionary<string, JsonObject>> PreviewUntilAsync(string id, Func<Dictionary<string, JsonObject>, bool> done, int seconds = 20)
    {
        Dictionary<string, JsonObject> preview = [];
        await Poll.UntilAsync(async () => done(preview = await PreviewAsync(id)), seconds, $"the preview of {id}");
        return preview;
    }

    /// <summary>The Historian's description of a tag (its fields, data type).</summary>
    public async Task<Tag> HistorianTagAsync(string dataset, string name)
    {
        await using var client = new Client(new ClientConfig { Host = "127.0.0.1", Port = (uint)Historian.Port, UseTls = false }, "tests", NullLogger.Instance);
        return (await client.GetTagsAsync(dataset)).Values.SelectMany(t => t).Single(t => t.Name == name);
    }

    /// <summary>The values the Historian holds for a tag over the last two days, once <paramref name="done"/> holds.</summary>
    public Task<List<TVQ>> HistorianDataUntilAsync(string dataset, string tag, Func<List<TVQ>, bool> done, int seconds = 30) =>
        HistorianDataUntilAsync(Historian.Port, dataset, tag, done, seconds);

    public static async Task<List<TVQ>> HistorianDataUntilAsync(int port, string dataset, string tag, Func<List<TVQ>, bool> done, int seconds = 30)
    {
        await using var client = new Client(new ClientConfig { Host = "127.0.0.1", Port = (uint)port, UseTls = false }, "tests", NullLogger.Instance);
        List<TVQ> values = [];
        await Poll.UntilAsync(async () =>
        {
            try
            {
                var data = await client.GetDataAsync(dataset, [tag], start: DateTime.UtcNow.AddDays(-2), end: DateTime.UtcNow.AddMinutes(1));
                values = [.. data.Tags.SelectMany(t => t.Data).Where(p => p.Value is not null)];
            }
            catch (HttpRequestException)
            {
                // The dataset is made by the first write.
            }
            return done(values);
        }, seconds, $"{tag} in the Historian's dataset {dataset}");
        return values;
    }
}

[CollectionDefinition(Name)]
public sealed class CollectorCollection : ICollectionFixture<CollectorFixture>
{
    public const string Name = "Collector";
}

internal static class Poll
{
    /// <summary>Checks every 200 ms until <paramref name="check"/> holds, failing after <paramref name="seconds"/>.</summary>
    public static async Task UntilAsync(Func<Task<bool>> check, int seconds, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await check())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Gave up waiting for {what} after {seconds} s.");
            await Task.Delay(200);
        }
    }
}
