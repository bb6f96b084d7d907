using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;

// Hosts hand their folders and settings to the Program through environment variables, which are
// process-wide: the test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Historian.Tests;

/// <summary>
/// The Historian's own Program in the test host, with its settings, data, logs and certificates
/// in a folder of its own and nothing reached outside this process.
/// </summary>
public class HistorianHost : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-historian-").FullName;

    public HistorianHost() : this(new Dictionary<string, string?>(), kestrel: false) { }

    /// <summary>
    /// Starts the Program at once with <paramref name="settings"/> as environment variables (only
    /// while it starts), on the in-process test server or, with <paramref name="kestrel"/>, on
    /// loopback ports of its own.
    /// </summary>
    protected HistorianHost(IDictionary<string, string?> settings, bool kestrel)
    {
        foreach (var folder in new[] { "Settings", "Data", "Logs", "Certificates" })
            Environment.SetEnvironmentVariable(folder, Path.Combine(Root, folder));
        Environment.SetEnvironmentVariable("Pulse__Cert__Enabled", "false");

        if (kestrel)
        {
            // settings.config names 4511/4512; both endpoints move to free loopback ports.
            HttpPort = FreeLoopbackPort();
            settings["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{HttpPort}";
            settings.TryAdd("Kestrel__Endpoints__Https__Url", $"http://127.0.0.1:{FreeLoopbackPort()}");
            UseKestrel();
        }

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

    /// <summary>The HTTP port of a Kestrel host.</summary>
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
        // The datasets' write loops may still flush once as they wind down: try again briefly.
        for (var attempt = 0; Directory.Exists(Root) && attempt < 50; attempt++)
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { await Task.Delay(100); }
        }
    }
}

/// <summary>The Program on loopback ports, for clients that open their own connections.</summary>
public sealed class KestrelHistorianHost() : HistorianHost(new Dictionary<string, string?>(), kestrel: true);

/// <summary>The Program started with a Kestrel limit misspelt.</summary>
public sealed class MisspeltLimitHistorianHost() : HistorianHost(new Dictionary<string, string?> { ["Kestrel__Limits__MaxConcurentConnections"] = "5" }, kestrel: false);

/// <summary>The Program on loopback ports with its certificate managed: HTTPS on a free port.</summary>
public sealed class TlsHistorianHost : HistorianHost
{
    public TlsHistorianHost() : this(FreeLoopbackPort()) { }

    private TlsHistorianHost(int port) : base(new Dictionary<string, string?>
    {
        ["Pulse__Cert__Enabled"] = "true",
        ["Kestrel__Endpoints__Https__Url"] = $"https://127.0.0.1:{port}",
    }, kestrel: true)
    {
        HttpsPort = port;
    }

    public int HttpsPort { get; }
}

/// <summary>The Program with its PostgreSQL wire server switched on, on a free port.</summary>
public sealed class PgWireHistorianHost : HistorianHost
{
    public const string User = "reader";
    public const string Password = "s3cret-pw";

    public PgWireHistorianHost() : this(FreeLoopbackPort()) { }

    private PgWireHistorianHost(int port) : base(new Dictionary<string, string?>
    {
        ["PGWire__Enabled"] = "true",
        ["PGWire__Port"] = port.ToString(),
        ["PGWire__Username"] = User,
        ["PGWire__Password"] = Password,
    }, kestrel: false)
    {
        PgPort = port;
    }

    public int PgPort { get; }
}
