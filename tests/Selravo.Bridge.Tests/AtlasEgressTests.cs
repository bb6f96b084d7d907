/*
 * One end-to-end test starts three servers: Atlas's own Program on Kestrel loopback ports through
 * AtlasServer, a minimal web app that records each POST body, and a Bridge host pointed at Atlas's
 * port. Once the plant is compiled, an IETF.Http instance subscribes to every Pump by type and
 * posts to the recording endpoint. The test polls until at least three rows have arrived, then
 * checks that they cover three distinct pumps, each with 1450. AtlasServer passes its settings
 * through process-wide environment variables that are set only while StartServer runs; on disposal
 * it stops the host, then deletes its temp folder.
 */
extern alias atlas;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Tests;

/// <summary>
/// The live egress pump end to end: Atlas's own Program serves a small plant model, the Bridge's own
/// Program subscribes to its pumps and posts what Atlas streams to the test's HTTP endpoint.
/// </summary>
public sealed class AtlasEgressTests
{
    [Fact]
    public async Task Atlas_values_of_a_type_subscription_are_posted_by_the_HTTP_plug_in()
    {
        await using var atlas = new AtlasServer();
        using var http = new HttpClient { BaseAddress = new Uri(atlas.BaseUrl) };
        await atlas.CreatePlantAsync(http);

        var received = new ConcurrentQueue<string>();
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, and endpoint.Urls gives the bound address once
        // StartAsync has run.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var endpoint = builder.Build();
        // The catch-all route takes a post on any path, so the subscription's "/pumps" lands here;
        // each body is queued whole and parsed as a JSON array later.
        endpoint.MapPost("/{**path}", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            received.Enqueue(await reader.ReadToEndAsync());
            return Results.Ok();
        });
        await endpoint.StartAsync();

        await using var bridge = new BridgeHost(atlas.HttpPort);
        await bridge.CreateInstanceAsync("IETF.Http", new
        {
            BaseUrl = endpoint.Urls.First(),
            Subscriptions = new Dictionary<string, object>
            {
                ["pumps"] = new { Branch = "main", Domain = "plant", Mode = "Type", TypeUri = AtlasServer.Uri("Pump"), Path = "/pumps" },
            },
        });

        // Rows may be split over several posts, so every body is flattened and null is returned
        // until at least three rows exist, for up to 40 seconds.
        var rows = await Loopback.UntilAsync(() =>
        {
            var all = received.SelectMany(body => JsonDocument.Parse(body).RootElement.EnumerateArray()).ToList();
            return Task.FromResult(all.Count >= 3 ? all : null);
        }, "the pumps' rows", seconds: 40);
        // Rows may repeat a pump, so distinct instance URIs are counted: three, one each for P-1
        // to P-3.
        Assert.Equal(3, rows.Select(r => r.GetProperty("instanceUri").GetString()).Distinct().Count());
        // 1450 is the static Speed given to every pump, and it is searched for anywhere in each
        // row's raw JSON.
        Assert.All(rows, r => Assert.Contains("1450", r.GetRawText()));
    }
}

/// <summary>Atlas's own Program on loopback ports, its model repository (git) and data in a temp folder.</summary>
public sealed class AtlasServer : WebApplicationFactory<atlas::Program>
{
    public string Root { get; } = Directory.CreateTempSubdirectory("selravo-bridge-atlas-").FullName;
    /// <summary>
    /// Property initializers run before the constructor body, so the port and BaseUrl are ready for
    /// the Kestrel settings.
    /// </summary>
    public int HttpPort { get; } = Loopback.FreePort();
    public string BaseUrl => $"http://127.0.0.1:{HttpPort}";

    public static string Uri(string name) => $"urn:atlas:ontology:plant:{name}";

    public AtlasServer()
    {
        // Pulse is pointed at a free loopback port where nothing listens, with certificates off,
        // and the HTTPS endpoint is moved to plain HTTP on another free port, so no certificate is
        // needed.
        var settings = new Dictionary<string, string?>
        {
            ["Pulse__Cert__Enabled"] = "false",
            ["Pulse__Host"] = "127.0.0.1",
            ["Pulse__Port"] = Loopback.FreePort().ToString(),
            ["Kestrel__Endpoints__Http__Url"] = BaseUrl,
            ["Kestrel__Endpoints__Https__Url"] = $"http://127.0.0.1:{Loopback.FreePort()}",
            ["Serilog__MinimumLevel__Default"] = "Warning",
        };
        foreach (var folder in new[] { "Settings", "Config", "Data", "Logs", "Certificates" })
            settings[folder] = Path.Combine(Root, folder);
        // UseKestrel makes the factory run a real socket server, which the Bridge needs in order
        // to reach Atlas over loopback.
        UseKestrel();
        foreach (var (name, value) in settings)
            Environment.SetEnvironmentVariable(name, value);
        // The variables are process-wide and read while the host is built, so they are cleared in
        // finally, even when startup throws, so that they do not reach the next host.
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

    /// <summary>A Pump type with a Speed property, pumps P-1..P-3 at 1450 each, compiled into the world.</summary>
    public async Task CreatePlantAsync(HttpClient http)
    {
        const string root = "/app/branches/main/domains/plant";
        await Created(http.PostAsJsonAsync("/app/domains", new { name = "plant", description = "A plant" }));
        await Created(http.PostAsJsonAsync($"{root}/entity-types",
            new { name = "Pump", label = "Pump", comment = "A pump", parentType = "atlas:NodeBase" }));
        await Created(http.PostAsJsonAsync($"{root}/properties",
            new { name = "Speed", label = "Speed", comment = "rpm", attachToTypes = new[] { "Pump" }, range = "xsd:double" }));
        await Created(http.PostAsJsonAsync($"{root}/instance-maps/", new { name = "assets" }));
        await Created(http.PostAsJsonAsync($"{root}/instance-maps/assets/instances", new
        {
            id = "pumps", name = "Pumps", type = Uri("Pump"), instanceId = "P-[n]", label = "Pump [n]",
            map = new[] { new { name = "n", data = "1-3" } },
            properties = new Dictionary<string, object> { [Uri("Speed")] = new[] { new { type = "StaticStrategy", value = "1450" } } },
        }));
        // The subscription streams from the compiled world, so the compile must answer 200 before
        // the Bridge subscribes.
        var compiled = await http.PutAsync($"{root}/world", null);
        Assert.Equal(HttpStatusCode.OK, compiled.StatusCode);
    }

    private static async Task Created(Task<HttpResponseMessage> request)
    {
        var response = await request;
        // The body is read only for the failure message; nothing is returned.
        Assert.True(response.StatusCode == HttpStatusCode.Created, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
    }

    public override async ValueTask DisposeAsync()
    {
        try
        {
            // The temp folder is deleted in finally, so it goes even if shutdown throws.
            await HostShutdown.StopAsync(Services, base.DisposeAsync);
        }
        finally
        {
            await Loopback.DeleteAsync(Root);
        }
    }
}
