using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Tests;

/// <summary>
/// The Starter's own Program in the test host, with its settings and services.config in a folder
/// of its own. Given a services.config, it starts from that file; given none, from its first-start
/// template.
/// </summary>
public sealed class StarterHost : WebApplicationFactory<Program>
{
    public const string StackId = "stk_test01";

    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-starter-").FullName;

    public string ConfigFolder => Path.Combine(Root, "Config");

    public string ServicesPath => Path.Combine(ConfigFolder, "services.config");

    public StarterHost(string? servicesConfig = null)
    {
        Directory.CreateDirectory(ConfigFolder);
        if (servicesConfig is not null)
            File.WriteAllText(ServicesPath, servicesConfig);
        Environment.SetEnvironmentVariable("Settings", Path.Combine(Root, "Settings"));
        Environment.SetEnvironmentVariable("Config", ConfigFolder);
    }

    /// <summary>A client once the Starter has loaded services.config (every document here has a stack).</summary>
    public async Task<HttpClient> ClientAsync()
    {
        var client = CreateClient();
        await Eventually(async () => (await client.GetFromJsonAsync<JsonArray>("/app/stacks"))!.Count > 0, "services.config loaded");
        return client;
    }

    /// <summary>A current services.config with one stack (<see cref="StackId"/>) holding the given services.</summary>
    public static string Document(JsonObject services)
    {
        var document = new JsonObject
        {
            ["version"] = ReleaseVersion.Current.ToString(),
            ["stacks"] = new JsonObject { [StackId] = new JsonObject { ["name"] = "Plant" } },
            ["services"] = services
        };
        return document.ToJsonString();
    }

    /// <summary>A stand-in Historian instance: <paramref name="mode"/> and the pid file go in as its Data and Logs values.</summary>
    public JsonObject StandIn(string name, string mode = "run", string? url = null, JsonArray? dependsOn = null, bool enabled = true)
    {
        var config = new JsonObject { ["Data"] = mode, ["Logs"] = PidFile(name) };
        if (url is not null)
            config["Kestrel"] = new JsonObject { ["Endpoints"] = new JsonObject { ["Http"] = new JsonObject { ["Url"] = url } } };
        var service = new JsonObject
        {
            ["name"] = name, ["type"] = "Selravo.Historian", ["stack"] = StackId, ["enabled"] = enabled, ["config"] = config
        };
        if (dependsOn is not null)
            service["dependsOn"] = dependsOn;
        return service;
    }

    public string PidFile(string name) => Path.Combine(Root, name + ".pids");

    /// <summary>The pids of every start of a stand-in so far.</summary>
    public IReadOnlyList<int> Pids(string name) =>
        File.Exists(PidFile(name)) ? File.ReadAllLines(PidFile(name)).Where(l => l.Length > 0).Select(int.Parse).ToList() : [];

    /// <summary>Every service of the stack tree (GET /app/stacks), by id.</summary>
    public static async Task<Dictionary<string, JsonObject>> ServiceRows(HttpClient client)
    {
        var stacks = await client.GetFromJsonAsync<JsonArray>("/app/stacks");
        return stacks!.SelectMany(s => s!["services"]!.AsArray()).Select(s => s!.AsObject())
            .ToDictionary(s => s["id"]!.GetValue<string>());
    }

    public static async Task<string?> Status(HttpClient client, string id) =>
        (await ServiceRows(client)).GetValueOrDefault(id)?["status"]?.GetValue<string>();

    public static bool IsAlive(int pid) => Directory.Exists($"/proc/{pid}");

    /// <summary>Polls <paramref name="condition"/> until it holds, failing after <paramref name="seconds"/>.</summary>
    public static async Task Eventually(Func<Task<bool>> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline)
                Assert.Fail($"Timed out waiting for: {what}");
            await Task.Delay(100);
        }
    }

    public static Task Eventually(Func<bool> condition, string what, int seconds = 20) =>
        Eventually(() => Task.FromResult(condition()), what, seconds);

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        Environment.SetEnvironmentVariable("Settings", null);
        Environment.SetEnvironmentVariable("Config", null);
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
