using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

// Hosts hand their folders and settings to the Program through environment variables, which are
// process-wide: the test classes run one after another so that no two hosts start at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selravo.Atlas.Tests;

/// <summary>
/// Atlas's own Program in the test host, with its settings, model repository (Config), data, logs
/// and certificates in a folder of its own. The model repository is a real git repository, so git
/// must be on PATH.
/// </summary>
public class AtlasHost : WebApplicationFactory<Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-atlas-").FullName;

    public AtlasHost() : this(kestrel: false) { }

    protected AtlasHost(bool kestrel)
    {
        var settings = new Dictionary<string, string?>();
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        settings["Pulse__Cert__Enabled"] = "false";
        // Pulse (licence messages) is looked for on a closed loopback port, not on 4542 where
        // another test's Pulse may be listening.
        settings["Pulse__Host"] = "127.0.0.1";
        settings["Pulse__Port"] = FreeLoopbackPort().ToString();

        if (kestrel)
        {
            // settings.config names 4551/4552; both endpoints move to free loopback ports.
            HttpPort = FreeLoopbackPort();
            settings["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{HttpPort}";
            settings["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{FreeLoopbackPort()}";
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

    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";

    public static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public override async ValueTask DisposeAsync()
    {
        try
        {
            await HostShutdown.StopAsync(Services, base.DisposeAsync);
        }
        finally
        {
            // git may still hold a file in the repository for a moment as the host winds down.
            for (var attempt = 0; Directory.Exists(Root) && attempt < 50; attempt++)
            {
                try { Directory.Delete(Root, recursive: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { await Task.Delay(100); }
            }
        }
    }
}

/// <summary>The Program on loopback ports, for SignalR clients that open their own connections.</summary>
public sealed class KestrelAtlasHost() : AtlasHost(kestrel: true);

/// <summary>
/// A small plant model written through the API: Site and Pump entity types, a Speed property on
/// Pump, a HasPump containment relationship, and an instance map that makes site S-1 with pumps
/// P-1..P-3 (Speed 1450 each) under it.
/// </summary>
public static class PlantModel
{
    public static string Uri(string domain, string name) => $"urn:atlas:ontology:{domain}:{name}";

    public static async Task CreateTypesAsync(HttpClient http, string domain)
    {
        var root = $"/app/branches/main/domains/{domain}";
        await Created(http.PostAsJsonAsync("/app/domains", new { name = domain, description = "A plant" }));
        await Created(http.PostAsJsonAsync($"{root}/entity-types",
            new { name = "Site", label = "Site", comment = "A site", parentType = "atlas:NodeBase" }));
        await Created(http.PostAsJsonAsync($"{root}/entity-types",
            new { name = "Pump", label = "Pump", comment = "A pump", parentType = "atlas:NodeBase" }));
        await Created(http.PostAsJsonAsync($"{root}/properties",
            new { name = "Speed", label = "Speed", comment = "rpm", attachToTypes = new[] { "Pump" }, range = "xsd:double" }));
        await Created(http.PostAsJsonAsync($"{root}/relationship-types",
            new { name = "HasPump", baseType = "contains", label = "Has pump", sourceNodeType = "Site", targetNodeType = "Pump" }));
    }

    public static async Task CreateInstancesAsync(HttpClient http, string domain)
    {
        var maps = $"/app/branches/main/domains/{domain}/instance-maps";
        await Created(http.PostAsJsonAsync($"{maps}/", new { name = "assets" }));
        await Created(http.PostAsJsonAsync($"{maps}/assets/instances",
            new { id = "site", name = "Site", type = Uri(domain, "Site"), instanceId = "S-1", label = "Main site" }));
        await Created(http.PostAsJsonAsync($"{maps}/assets/instances", new
        {
            id = "pumps", name = "Pumps", type = Uri(domain, "Pump"), instanceId = "P-[n]", label = "Pump [n]",
            map = new[] { new { name = "n", data = "1-3" } },
            properties = new Dictionary<string, object>
            {
                [Uri(domain, "Speed")] = new[] { new { type = "StaticStrategy", value = "1450" } },
            },
        }));
        await Created(http.PostAsJsonAsync($"{maps}/assets/instances", new
        {
            id = "haspump", name = "HasPump", type = Uri(domain, "HasPump"), instanceId = "S-1-P-[n]",
            source = "S-1", target = "P-[n]", map = new[] { new { name = "n", data = "1-3" } },
        }));
    }

    public static async Task<JsonElement> CompileAsync(HttpClient http, string domain, string branch = "main")
    {
        var response = await http.PutAsync($"/app/branches/{branch}/domains/{domain}/world", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<JsonElement> QueryAsync(HttpClient http, string domain, string cypher)
    {
        var response = await http.PostAsJsonAsync($"/app/branches/main/domains/{domain}/queries", new { cypher });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public static async Task<JsonElement> Created(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == HttpStatusCode.Created, $"{(int)response.StatusCode}: {body}");
        return JsonDocument.Parse(body).RootElement.Clone();
    }

    public static async Task<(HttpStatusCode Status, JsonElement Body)> Send(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone());
    }
}
