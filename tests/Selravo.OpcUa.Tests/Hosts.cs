extern alias atlas;
extern alias connect;
extern alias historian;

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Historian.Client;
using Selravo.Historian.Shared;

// Hosts take their folders and settings from environment variables, which are process-wide: the
// test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.OpcUa.Tests;

internal static class Loopback
{
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Sets <paramref name="settings"/> as environment variables only while <paramref name="start"/> runs.</summary>
    public static void WithEnvironment(IDictionary<string, string?> settings, Action start)
    {
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        try
        {
            start();
        }
        finally
        {
            foreach (var name in settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    public static async Task DeleteAsync(string root)
    {
        for (var attempt = 0; Directory.Exists(root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }
}

internal static class Poll
{
    /// <summary>Checks every 100 ms until <paramref name="check"/> holds, failing after <paramref name="seconds"/>.</summary>
    public static async Task UntilAsync(Func<Task<bool>> check, int seconds, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!await check())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Gave up waiting for {what} after {seconds} s.");
            await Task.Delay(100);
        }
    }

    public static Task UntilAsync(Func<bool> check, int seconds, string what) => UntilAsync(() => Task.FromResult(check()), seconds, what);
}

/// <summary>
/// The stand-in OPC UA server's node file in a temp folder named by SELRAVO_OPCUA_NODES for the
/// test run: opc.tcp://localhost:4840/plant reads plant.json there. Taking the file away takes the
/// server down; putting it back brings it up again.
/// </summary>
public sealed class PlantServer : IAsyncDisposable
{
    public const string Url = "opc.tcp://localhost:4840/plant";

    public const string Nodes = """
        {
          "namespaceUri": "urn:selravo:tests:plant",
          "intervalMs": 100,
          "nodes": [
            { "name": "Plant", "children": [
              { "name": "Line1", "children": [
                { "name": "Temp", "type": "Double", "value": 20.0, "step": 0.5 },
                { "name": "Level", "type": "Int32", "value": 3, "status": "UncertainSubNormal" },
                { "name": "Alarm", "type": "Double", "value": 1.0, "status": "BadSensorFailure" },
                { "name": "Motor", "type": "MotorStatus", "value": { "Speed": 1500.0, "Running": true, "Mode": "Auto" }, "step": 1 }
              ] },
              { "name": "Line2", "children": [
                { "name": "Temp", "type": "Double", "value": 30.0, "step": 1 },
                { "name": "Decibels.Raw", "type": "Double", "value": 60.0, "step": 1 }
              ] }
            ] }
          ]
        }
        """;

    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-opcua-nodes-").FullName;

    public string File => Path.Combine(Root, "plant.json");

    public PlantServer()
    {
        System.IO.File.WriteAllText(File, Nodes);
        Environment.SetEnvironmentVariable("SELRAVO_OPCUA_NODES", Root);
    }

    public void TakeDown() => System.IO.File.Move(File, File + ".down");

    public void BringUp() => System.IO.File.Move(File + ".down", File);

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("SELRAVO_OPCUA_NODES", null);
        await Loopback.DeleteAsync(Root);
    }
}

/// <summary>The Historian's own Program on a loopback port, with its folders in a temp folder of its own.</summary>
public sealed class HistorianServer : WebApplicationFactory<historian::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-opcua-historian-").FullName;
    public int Port { get; } = Loopback.FreePort();

    public HistorianServer()
    {
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{Port}",
            ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{Loopback.FreePort()}",
        };
        foreach (var folder in new[] { "Settings", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        UseKestrel();
        Loopback.WithEnvironment(settings, StartServer);
    }

    /// <summary>The values the Historian holds for a tag over the last day, once <paramref name="done"/> holds.</summary>
    public async Task<List<TVQ>> DataUntilAsync(string dataset, string tag, Func<List<TVQ>, bool> done, int seconds = 30)
    {
        await using var client = new Client(new ClientConfig { Host = "127.0.0.1", Port = (uint)Port, UseTls = false }, "tests", NullLogger.Instance);
        List<TVQ> values = [];
        await Poll.UntilAsync(async () =>
        {
            try
            {
                var data = await client.GetDataAsync(dataset, [tag], start: DateTime.UtcNow.AddDays(-1), end: DateTime.UtcNow.AddMinutes(1));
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

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        await Loopback.DeleteAsync(Root);
    }
}

/// <summary>
/// The Collector's own Program on the in-process test server, with its folders in a temp folder,
/// one Historian in its catalogue and its plug-ins loaded from the Collector's build output.
/// </summary>
public sealed class CollectorServer : WebApplicationFactory<Program>
{
    public const string HistorianId = "hst_00000a";

    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-opcua-collector-").FullName;

    public static string PluginsPath { get; } = typeof(CollectorServer).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CollectorPlugins").Value!;

    public CollectorServer(int historianPort)
    {
        Directory.CreateDirectory(Path.Combine(Root, "Config"));
        System.IO.File.WriteAllText(Path.Combine(Root, "Config", "historians.config"), new JsonObject
        {
            ["version"] = "2.0.0",
            ["historians"] = new JsonObject
            {
                [HistorianId] = new JsonObject
                {
                    ["name"] = "Main",
                    ["config"] = new JsonObject { ["host"] = "127.0.0.1", ["port"] = historianPort, ["useTls"] = false, ["auth"] = new JsonObject { ["mode"] = "Off" } },
                },
            },
        }.ToJsonString());
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Plugins"] = PluginsPath,
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        Loopback.WithEnvironment(settings, StartServer);
    }

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        await Loopback.DeleteAsync(Root);
    }
}

/// <summary>Atlas's own Program on a loopback port, its model repository and state in a temp folder.</summary>
public sealed class AtlasServer : WebApplicationFactory<atlas::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-opcua-atlas-").FullName;
    public int Port { get; } = Loopback.FreePort();

    public AtlasServer()
    {
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{Port}",
            ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{Loopback.FreePort()}",
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        UseKestrel();
        Loopback.WithEnvironment(settings, StartServer);
    }

    public override async ValueTask DisposeAsync()
    {
        try { await HostShutdown.StopAsync(Services, base.DisposeAsync); }
        finally { await Loopback.DeleteAsync(Root); }
    }
}

/// <summary>
/// Connect's own Program on the in-process test server, its folders in a temp folder, its plug-ins
/// loaded from Connect's build output, and its one Atlas target pointing at <paramref name="atlasPort"/>.
/// </summary>
public sealed class ConnectServer : WebApplicationFactory<connect::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-opcua-connect-").FullName;

    public static string PluginsPath { get; } = typeof(ConnectServer).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ConnectPlugins").Value!;

    public ConnectServer(int atlasPort)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["PluginManager__PluginsPath"] = PluginsPath,
            ["atlases__atlas1__name"] = "Test Atlas",
            ["atlases__atlas1__config__host"] = "127.0.0.1",
            ["atlases__atlas1__config__port"] = atlasPort.ToString(),
            ["atlases__atlas1__config__useTls"] = "false",
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        Loopback.WithEnvironment(settings, StartServer);
    }

    public override async ValueTask DisposeAsync()
    {
        try { await HostShutdown.StopAsync(Services, base.DisposeAsync); }
        finally { await Loopback.DeleteAsync(Root); }
    }
}
