using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Plugins;

// Hosts take their folders and settings from environment variables, which are process-wide: the
// test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Bridge.Tests;

internal static class Loopback
{
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static async Task DeleteAsync(string root)
    {
        for (var attempt = 0; Directory.Exists(root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }

    /// <summary>Polls <paramref name="probe"/> until it gives a value, for at most <paramref name="seconds"/>.</summary>
    public static async Task<T> UntilAsync<T>(Func<Task<T?>> probe, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await probe() is { } value)
                return value;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException($"Timed out waiting for {what}.");
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// The Bridge's own Program on the in-process test server, with its settings, config, data, logs and
/// certificates in a temp folder and its plug-ins loaded from the Bridge's build output. Atlas is
/// the test's own Atlas Program on loopback or, where none is given, a closed loopback port: then
/// the rows a subscription would stream are handed to the Bridge's dispatcher as its worker hands
/// them (decoded from the Atlas wire row set).
/// </summary>
public sealed class BridgeHost : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-bridge-").FullName;

    public static string PluginsPath { get; } = typeof(BridgeHost).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BridgePlugins").Value!;

    public BridgeHost() : this(null) { }

    /// <param name="atlasPort">The loopback port of an Atlas to read from; a closed one when none is given.</param>
    internal BridgeHost(int? atlasPort)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["PluginManager__PluginsPath"] = PluginsPath,
            ["Atlas__Host"] = "127.0.0.1",
            ["Atlas__Port"] = (atlasPort ?? Loopback.FreePort()).ToString(),
            ["Atlas__UseTls"] = "false",
            ["Serilog__MinimumLevel__Default"] = "Warning",
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        try
        {
            StartServer();
        }
        finally
        {
            foreach (var name in settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    /// <summary>Creates an instance through the API and returns its id.</summary>
    public async Task<string> CreateInstanceAsync(string type, object settings, bool enable = true)
    {
        using var client = CreateClient();
        var response = await client.PostAsJsonAsync("/app/instances", new { Name = type + " egress", Type = type, Settings = settings });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var id = response.Headers.Location!.OriginalString.Split('/').Last();
        // The projection follows once the written bridge.config has been reloaded.
        await Loopback.UntilAsync(async () => (await client.GetAsync($"/app/instances/{id}")).IsSuccessStatusCode ? "" : null,
            $"instance '{id}' to be listed");
        // An instance is created disabled.
        if (enable)
            Assert.True((await client.PatchAsJsonAsync($"/app/instances/{id}/enabled", new { Enabled = true })).IsSuccessStatusCode);
        return id;
    }

    /// <summary>
    /// Hands one Atlas row set to the instance's pump, as the Bridge worker does with what a
    /// subscription streams: decoded against the instance's own subscription, then enqueued on the
    /// dispatcher that the worker registered the instance with.
    /// </summary>
    public async Task EgressAsync(string instanceId, ValueRowSetDto rows)
    {
        var supervisor = Services.GetRequiredService<BridgeSupervisor>();
        var dispatcher = Services.GetRequiredService<EgressDispatcher>();
        var subscription = await Loopback.UntilAsync(() => Task.FromResult(
            dispatcher.GetStatuses().Any(s => s.InstanceId == instanceId)
                ? supervisor.GetInstances().FirstOrDefault(i => i.Id == instanceId)?.Subscriptions.FirstOrDefault()
                : null), $"instance '{instanceId}' to be pumped");
        await dispatcher.EnqueueRowSetAsync(instanceId,
            new EgressBatch(subscription, EgressRowSetDecoder.Decode(rows, subscription), rows), CancellationToken.None);
    }

    public override async ValueTask DisposeAsync()
    {
        try
        {
            await HostShutdown.StopAsync(Services, base.DisposeAsync);
        }
        finally
        {
            await Loopback.DeleteAsync(Root);
        }
    }
}

/// <summary>Atlas row sets as a subscription streams them: one instance, its temperature and state.</summary>
internal static class Rows
{
    public const string Instance = "urn:test:pump-1";
    public const string Temperature = "urn:test:temperature";
    public const string State = "urn:test:state";

    public static readonly DateTime Time = new(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

    /// <summary>One row per value, the watermark a second apart.</summary>
    public static ValueRowSetDto Of(params (double Temperature, string State)[] values) => new(
        Enumerable.Repeat(Instance, values.Length).ToArray(),
        new CompoundRowSet(values.Length,
        [
            new DoubleColumn(Temperature, new bool[values.Length], values.Select(v => v.Temperature).ToArray()),
            new StringColumn(State, new bool[values.Length], values.Select(v => v.State).ToArray()),
        ]),
        values.Select((_, i) => Time.AddSeconds(i).Ticks).ToArray(),
        Time.AddSeconds(values.Length).Ticks);

    /// <summary>An instance subscription of the given plug-in's shape, plus its own fields.</summary>
    public static JsonObject Subscription(object extra)
    {
        var subscription = new JsonObject
        {
            ["Branch"] = "main",
            ["Domain"] = "plant",
            ["Mode"] = "Instance",
            ["InstanceUri"] = Instance,
        };
        foreach (var (name, value) in System.Text.Json.JsonSerializer.SerializeToNode(extra)!.AsObject())
            subscription[name] = value?.DeepClone();
        return subscription;
    }
}

/// <summary>A Mosquitto broker of the test's own on a free loopback port.</summary>
public sealed class MosquittoBroker : IAsyncDisposable
{
    private readonly Process _process;
    private readonly string _root = Directory.CreateTempSubdirectory("selravo-mosquitto-").FullName;

    public int Port { get; } = Loopback.FreePort();

    public MosquittoBroker()
    {
        var executable = new[] { Environment.GetEnvironmentVariable("PATH") ?? "", "/usr/sbin:/usr/local/sbin" }
            .SelectMany(p => p.Split(Path.PathSeparator))
            .Select(dir => Path.Combine(dir, "mosquitto"))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("mosquitto is not installed (apt-get install mosquitto).");
        var config = Path.Combine(_root, "mosquitto.conf");
        File.WriteAllText(config, $"listener {Port} 127.0.0.1\nallow_anonymous true\n");
        _process = Process.Start(new ProcessStartInfo(executable, ["-c", config])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(50);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        await Loopback.DeleteAsync(_root);
    }
}
