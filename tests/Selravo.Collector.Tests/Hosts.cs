extern alias historian;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

// Hosts take their folders and settings from environment variables, which are process-wide: the
// test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Collector.Tests;

internal static class Loopback
{
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Sets <paramref name="settings"/> as environment variables only while <paramref name="start"/>
    /// runs; a start that fails leaves no <paramref name="root"/> folder behind.
    /// </summary>
    public static void WithEnvironment(IDictionary<string, string?> settings, Action start, string root)
    {
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        try
        {
            start();
        }
        catch
        {
            Directory.Delete(root, recursive: true);
            throw;
        }
        finally
        {
            foreach (var name in settings.Keys)
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    public static async Task DeleteAsync(string root)
    {
        // Loops winding down may still flush once: try again briefly.
        for (var attempt = 0; Directory.Exists(root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }
}

/// <summary>The Historian's own Program on a loopback port, with its folders in a temp folder of its own.</summary>
public sealed class HistorianServer : WebApplicationFactory<historian::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-collector-historian-").FullName;
    public int Port { get; }

    public HistorianServer(int? port = null)
    {
        Port = port ?? Loopback.FreePort();
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{Port}",
            ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{Loopback.FreePort()}",
        };
        foreach (var folder in new[] { "Settings", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        UseKestrel();
        Loopback.WithEnvironment(settings, StartServer, Root);
    }

    public override async ValueTask DisposeAsync()
    {
        try { await HostShutdown.StopAsync(Services, base.DisposeAsync); }
        finally { await Loopback.DeleteAsync(Root); }
    }
}

/// <summary>
/// The Collector's own Program on the in-process test server, with its settings, config, data,
/// logs and certificates in a temp folder and its plug-ins loaded from the Collector's build output.
/// </summary>
public sealed class CollectorServer : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-collector-").FullName;
    public string DataPath => Path.Combine(Root, "Data");

    public static string PluginsPath { get; } = typeof(CollectorServer).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CollectorPlugins").Value!;

    /// <param name="configFiles">Config documents (file name to JSON) laid down before the first start.</param>
    public CollectorServer(IReadOnlyDictionary<string, string> configFiles)
    {
        Directory.CreateDirectory(Path.Combine(Root, "Config"));
        foreach (var (name, json) in configFiles)
            File.WriteAllText(Path.Combine(Root, "Config", name), json);

        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Plugins"] = PluginsPath,
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        Loopback.WithEnvironment(settings, StartServer, Root);
    }

    public override async ValueTask DisposeAsync()
    {
        try { await HostShutdown.StopAsync(Services, base.DisposeAsync); }
        finally { await Loopback.DeleteAsync(Root); }
    }
}

/// <summary>A Mosquitto broker of the test's own on a free loopback port.</summary>
public sealed class MosquittoBroker : IAsyncDisposable
{
    private readonly Process _process;
    private readonly string _root;

    public int Port { get; } = Loopback.FreePort();

    public MosquittoBroker()
    {
        var executable = new[] { Environment.GetEnvironmentVariable("PATH") ?? "", "/usr/sbin:/usr/local/sbin" }
            .SelectMany(p => p.Split(Path.PathSeparator))
            .Select(dir => Path.Combine(dir, "mosquitto"))
            .FirstOrDefault(File.Exists)
            ?? throw new InvalidOperationException("mosquitto is not installed (apt-get install mosquitto).");
        _root = Directory.CreateTempSubdirectory("selravo-mosquitto-").FullName;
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

        // Ready once it accepts a connection.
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
            catch
            {
                DisposeAsync().AsTask().GetAwaiter().GetResult();
                throw;
            }
        }
    }

    /// <summary>A client of the test's own, connected to the broker.</summary>
    public async Task<MQTTnet.IMqttClient> ClientAsync()
    {
        var client = new MQTTnet.MqttClientFactory().CreateMqttClient();
        await client.ConnectAsync(new MQTTnet.MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", Port).Build());
        return client;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
            _process.Kill();
        await _process.WaitForExitAsync();
        _process.Dispose();
        await Loopback.DeleteAsync(_root);
    }
}
