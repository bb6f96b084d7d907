extern alias atlas;
extern alias historian;

using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.Testing;

// Hosts take their folders and settings from environment variables, which are process-wide: the
// test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Connect.Tests;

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

    /// <summary>The service's folders in <paramref name="root"/>, its client certificate off, both endpoints on <paramref name="port"/> and another free port.</summary>
    public static Dictionary<string, string?> ServiceSettings(string root, int? port)
    {
        var settings = new Dictionary<string, string?> { ["Pulse__Cert__Enabled"] = "false" };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(root, folder);
        if (port is { } p)
        {
            settings["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{p}";
            settings["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{FreePort()}";
        }
        return settings;
    }

    public static async Task DeleteAsync(string root)
    {
        // Loops winding down may still flush once: try again briefly.
        for (var attempt = 0; Directory.Exists(root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
            catch (UnauthorizedAccessException) { await Task.Delay(100); }
        }
    }

    /// <summary>Polls <paramref name="probe"/> until it yields a value, within <paramref name="seconds"/>.</summary>
    public static async Task<T> Until<T>(Func<Task<T?>> probe, int seconds = 20, string? what = null) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            if (await probe() is { } value) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Gave up waiting for {what ?? "the condition"}.");
            await Task.Delay(100);
        }
    }
}

/// <summary>Atlas's own Program on a loopback port, its model repository and state in a temp folder.</summary>
public sealed class AtlasServer : WebApplicationFactory<atlas::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-connect-atlas-").FullName;
    public int Port { get; } = Loopback.FreePort();

    public AtlasServer()
    {
        UseKestrel();
        Loopback.WithEnvironment(Loopback.ServiceSettings(Root, Port), StartServer);
    }

    public override async ValueTask DisposeAsync()
    {
        try { await HostShutdown.StopAsync(Services, base.DisposeAsync); }
        finally { await Loopback.DeleteAsync(Root); }
    }
}

/// <summary>The Historian's own Program on a loopback port, with its folders in a temp folder.</summary>
public sealed class HistorianServer : WebApplicationFactory<historian::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-connect-historian-").FullName;
    public int Port { get; } = Loopback.FreePort();

    public HistorianServer()
    {
        UseKestrel();
        Loopback.WithEnvironment(Loopback.ServiceSettings(Root, Port), StartServer);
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
public sealed class ConnectServer : WebApplicationFactory<Program>
{
    public const string AtlasTarget = "atlas1";

    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-connect-").FullName;

    public static string PluginsPath { get; } = typeof(ConnectServer).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ConnectPlugins").Value!;

    public ConnectServer(int atlasPort)
    {
        var settings = Loopback.ServiceSettings(Root, port: null);
        settings["PluginManager__PluginsPath"] = PluginsPath;
        settings[$"atlases__{AtlasTarget}__name"] = "Test Atlas";
        settings[$"atlases__{AtlasTarget}__config__host"] = "127.0.0.1";
        settings[$"atlases__{AtlasTarget}__config__port"] = atlasPort.ToString();
        settings[$"atlases__{AtlasTarget}__config__useTls"] = "false";
        Loopback.WithEnvironment(settings, StartServer);
    }

    public override async ValueTask DisposeAsync()
    {
        try { await HostShutdown.StopAsync(Services, base.DisposeAsync); }
        finally { await Loopback.DeleteAsync(Root); }
    }
}

/// <summary>Atlas, the Historian and Connect linked to that Atlas, shared by the end-to-end tests.</summary>
public sealed class Stack : IAsyncLifetime
{
    public AtlasServer Atlas { get; private set; } = null!;
    public HistorianServer Historian { get; private set; } = null!;
    public ConnectServer Connect { get; private set; } = null!;

    // The Historian connector keeps its store-and-forward files under the system temp folder: for
    // the run, that is a folder of the stack's own, removed with it.
    private readonly string _root = Directory.CreateTempSubdirectory("selravo-connect-tests-").FullName;
    private readonly string? _tmpdir = Environment.GetEnvironmentVariable("TMPDIR");

    public Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _root + Path.DirectorySeparatorChar);
        Atlas = new AtlasServer();
        Historian = new HistorianServer();
        Connect = new ConnectServer(Atlas.Port);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Each host is stopped and its folder removed even when one before it fails to stop.
        try
        {
            try { if (Connect is not null) await Connect.DisposeAsync(); }
            finally
            {
                try { if (Historian is not null) await Historian.DisposeAsync(); }
                finally { if (Atlas is not null) await Atlas.DisposeAsync(); }
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", _tmpdir);
            await Loopback.DeleteAsync(_root);
        }
    }
}

[CollectionDefinition(Name)]
public sealed class StackCollection : ICollectionFixture<Stack>
{
    public const string Name = "Connect with Atlas and the Historian";
}
