extern alias atlas;
extern alias historian;

using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;

// Hosts hand their folders and settings to the Program through environment variables, which are
// process-wide: the test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Explorer.Tests;

/// <summary>
/// The Explorer's own Program in the test host, with its settings, config, data, logs and
/// certificates in a folder of its own; its source plug-ins are loaded from Plugins/ beside it.
/// </summary>
public class ExplorerHost : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-explorer-").FullName;

    public ExplorerHost() : this(_ => { }) { }

    /// <summary>
    /// Starts the Program at once, after <paramref name="seed"/> has laid down files in the
    /// folders it is about to read (a config file from an older version, say).
    /// </summary>
    protected ExplorerHost(Action<ExplorerHost> seed)
    {
        seed(this);
        Folders.Run(Root, ["Settings", "Config", "Data", "Logs", "Certificates"], StartServer);
    }

    public string ConfigFile(string name) => Path.Combine(Root, "Config", name);

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        await Folders.DeleteAsync(Root);
    }
}

/// <summary>A first start over the sources and folders files an older version wrote.</summary>
public sealed class LegacyConfigExplorerHost() : ExplorerHost(host =>
{
    Directory.CreateDirectory(Path.Combine(host.Root, "Config"));
    // Sections keyed by the retired type name, the auth block still in its Enabled flag.
    File.WriteAllText(host.ConfigFile("sources.config"), $$"""
        { "Historians": { "Plant historian": { "Host": "127.0.0.1", "Port": {{LegacyPort}}, "Auth": { "Enabled": false } } } }
        """);
    // Folders listed with integer ids, a child before its parent.
    File.WriteAllText(host.ConfigFile("folders.config"), """
        { "folders": [ { "id": 2, "name": "Line", "parentId": 1 }, { "id": 1, "name": "Area" } ] }
        """);
})
{
    /// <summary>A port nothing listens on: the migrated source deploys, and finds nothing there.</summary>
    public static readonly int LegacyPort = KestrelHistorianHost.FreeLoopbackPort();
}

/// <summary>A start over a trends file that lost its version header: no migration can read it.</summary>
public sealed class UnreadableTrendsExplorerHost() : ExplorerHost(host =>
{
    Directory.CreateDirectory(Path.Combine(host.Root, "Config"));
    File.WriteAllText(host.ConfigFile("trends.config"), Text);
})
{
    public const string Text = """{ "trends": { "trd_kept": { "name": "Kept" } } }""";
}

/// <summary>
/// The Historian's own Program on loopback ports of its own, for the Explorer's Historian source
/// to reach over HTTP and SignalR.
/// </summary>
public sealed class KestrelHistorianHost : WebApplicationFactory<historian::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-historian-").FullName;

    public KestrelHistorianHost()
    {
        // settings.config names 4511/4512; both endpoints move to free loopback ports.
        HttpPort = FreeLoopbackPort();
        var ports = new Dictionary<string, string?>
        {
            ["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{HttpPort}",
            ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{FreeLoopbackPort()}",
        };
        UseKestrel();
        Folders.Run(Root, ["Settings", "Data", "Logs", "Certificates"], StartServer, ports);
    }

    public int HttpPort { get; }

    public static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        await Folders.DeleteAsync(Root);
    }
}

/// <summary>
/// Atlas's own Program on loopback ports of its own, for the Explorer's Atlas source to reach over
/// HTTP and SignalR. Its model repository (Config) is a real git repository: git must be on PATH.
/// </summary>
public sealed class KestrelAtlasHost : WebApplicationFactory<atlas::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-atlas-").FullName;

    public KestrelAtlasHost()
    {
        // settings.config names 4551/4552; both endpoints move to free loopback ports, and Pulse
        // (licence messages) is looked for on a closed loopback port.
        HttpPort = KestrelHistorianHost.FreeLoopbackPort();
        var settings = new Dictionary<string, string?>
        {
            ["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{HttpPort}",
            ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{KestrelHistorianHost.FreeLoopbackPort()}",
            ["Pulse__Host"] = "127.0.0.1",
            ["Pulse__Port"] = KestrelHistorianHost.FreeLoopbackPort().ToString(),
        };
        UseKestrel();
        Folders.Run(Root, ["Settings", "Config", "Data", "Logs", "Certificates"], StartServer, settings);
    }

    public int HttpPort { get; }

    public override async ValueTask DisposeAsync()
    {
        await HostShutdown.StopAsync(Services, base.DisposeAsync);
        await Folders.DeleteAsync(Root);
    }
}

internal static class Folders
{
    /// <summary>Runs <paramref name="start"/> with the folders and settings set as environment variables.</summary>
    public static void Run(string root, string[] folders, Action start, IDictionary<string, string?>? settings = null)
    {
        var all = new Dictionary<string, string?>(settings ?? new Dictionary<string, string?>())
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Serilog__MinimumLevel__Default"] = "Warning",
        };
        foreach (var folder in folders)
            all[folder] = Path.Combine(root, folder);
        foreach (var (name, value) in all)
            Environment.SetEnvironmentVariable(name, value);
        try
        {
            start();
        }
        finally
        {
            foreach (var name in all.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    /// <summary>Deletes a host's folder, trying again briefly while its writers wind down.</summary>
    public static async Task DeleteAsync(string root)
    {
        for (var attempt = 0; Directory.Exists(root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(root, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { await Task.Delay(100); }
        }
    }
}
