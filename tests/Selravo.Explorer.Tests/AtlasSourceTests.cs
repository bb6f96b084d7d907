/*
 * End-to-end test of the Explorer's Atlas source. It builds a small plant model in a live Atlas
 * host over HTTP and registers that Atlas as an Explorer source. It then browses the compiled
 * hierarchy, reads a static property value back, and tests the connection against a reachable port
 * and an unreachable one. Both hosts are class fixtures shared by the test class, and Poll retries
 * reads because the source deploys in the background.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace Selravo.Explorer.Tests;

/// <summary>
/// The Atlas source plug-in through the Explorer's Program, against Atlas's own Program on a
/// loopback port in this process.
/// </summary>
public sealed class AtlasSourceTests(KestrelAtlasHost atlas, ExplorerHost explorer)
    : IClassFixture<KestrelAtlasHost>, IClassFixture<ExplorerHost>
{
    private const string Domain = "plant";
    /// <summary>
    /// Bounds each Poll; tries come every 100 ms, so there are about 150 of them before a
    /// TimeoutException.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    private readonly HttpClient _explorer = explorer.CreateClient();
    private readonly HttpClient _atlas = atlas.CreateClient();

    [Fact]
    public async Task A_compiled_atlas_world_is_browsed_and_read_through_the_explorer_and_its_connection_is_tested()
    {
        await CreatePlantAsync();
        var create = await _explorer.PostAsJsonAsync("/app/sources", new { type = ExplorerJobTests.AtlasType, name = "Plant model", details = Details(atlas.HttpPort) });
        Assert.Equal(HttpStatusCode.Created, create.StatusCode);
        // The new source's id is the "i" member of the response body, and it names the source in
        // every later route.
        var sourceId = (await create.Content.ReadFromJsonAsync<JsonObject>())!["i"]!.GetValue<string>();

        // One compiled world: its hierarchy roots stand at the top. The source deploys in the
        // background, so browse until the site shows; the pumps it contains are no roots.
        var roots = await Poll(async () =>
        {
            var response = await _explorer.GetAsync($"/app/sources/{sourceId}/nodes");
            var nodes = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonArray>() : null;
            return nodes is { Count: > 0 } ? nodes : null;
        });
        // Assert.Single fails if any pump also shows at the top level.
        var site = Assert.Single(roots)!;
        // Atlas labels a compiled instance by the local name of its element id.
        Assert.Equal("S-1", site["text"]!.GetValue<string>());

        var pumps = await ChildrenAsync(sourceId, site);
        // Order sorts the labels, so the order in which the source returns children does not
        // matter.
        Assert.Equal(["P-1", "P-2", "P-3"], pumps.Select(n => n!["text"]!.GetValue<string>()).Order());

        var speed = Assert.Single(await ChildrenAsync(sourceId, pumps.Single(n => n!["text"]!.GetValue<string>() == "P-2")))!;
        Assert.Equal("P-2.Speed", speed["text"]!.GetValue<string>());
        var binding = speed["binding"]!;
        // The binding names the branch, the domain and the property's ontology URI as built by Uri
        // in CreatePlantAsync; it is sent back unchanged as the data reference below.
        Assert.Equal(("main", Domain, $"urn:atlas:ontology:{Domain}:Speed"), (binding["branch"]!.GetValue<string>(),
            binding["domain"]!.GetValue<string>(), binding["propertyUri"]!.GetValue<string>()));
        Assert.EndsWith("P-2", binding["instanceElementId"]!.GetValue<string>());

        // The static Speed needs no connector: it is read back through the source as it was set.
        var reference = new { id = sourceId, binding };
        var data = await Poll(async () =>
        {
            var response = await _explorer.PostAsJsonAsync("/app/data",
                new { s = DateTime.UtcNow.AddHours(-1), e = DateTime.UtcNow, r = new[] { reference }, p = 10 });
            if (!response.IsSuccessStatusCode) return null;
            var body = await response.Content.ReadFromJsonAsync<JsonObject>();
            return body!["iv"]!.AsArray().SingleOrDefault()?["v"]!.AsArray() is { Count: > 0 } values ? values : null;
        });
        // 1450.0 is the StaticStrategy value "1450" given to every pump; 192 is the quality code
        // the test expects with it.
        Assert.Equal((1450.0, 192), (data[0]!["v"]!.GetValue<double>(), data[0]!["q"]!.GetValue<int>()));

        var reached = await TestConnectionAsync(Details(atlas.HttpPort));
        Assert.True(reached["success"]!.GetValue<bool>(), reached.ToJsonString());
        // FreeLoopbackPort releases the port it found, so nothing is expected to answer there and
        // the result carries errors instead of success.
        var unreached = await TestConnectionAsync(Details(KestrelHistorianHost.FreeLoopbackPort()));
        Assert.False(unreached["success"]!.GetValue<bool>());
        Assert.NotEmpty(unreached["errors"]!.AsArray());
    }

    /// <summary>An Atlas source's details, spelt as the schema's field ids: Atlas at 127.0.0.1:<paramref name="port"/>, no sign-in.</summary>
    private static JsonObject Details(int port) => new()
    {
        ["Host"] = "127.0.0.1", ["Port"] = port, ["UseTls"] = false, ["Auth"] = new JsonObject { ["Mode"] = "Off" },
    };

    /// <summary>
    /// Site and Pump types, a Speed property on Pump and a HasPump containment; site S-1 holding
    /// pumps P-1..P-3; then the world compiled.
    /// </summary>
    private async Task CreatePlantAsync()
    {
        // Builds the ontology URIs by which instances name their type and their properties.
        string Uri(string name) => $"urn:atlas:ontology:{Domain}:{name}";
        var root = $"/app/branches/main/domains/{Domain}";
        var maps = $"{root}/instance-maps";
        await Created(_atlas.PostAsJsonAsync("/app/domains", new { name = Domain, description = "A plant" }));
        // Each definition is created before anything that refers to it: the types, then the
        // property attached to Pump, then the relationship between Site and Pump, then the
        // instance map, then its instances.
        await Created(_atlas.PostAsJsonAsync($"{root}/entity-types", new { name = "Site", label = "Site", comment = "A site", parentType = "atlas:NodeBase" }));
        await Created(_atlas.PostAsJsonAsync($"{root}/entity-types", new { name = "Pump", label = "Pump", comment = "A pump", parentType = "atlas:NodeBase" }));
        await Created(_atlas.PostAsJsonAsync($"{root}/properties",
            new { name = "Speed", label = "Speed", comment = "rpm", attachToTypes = new[] { "Pump" }, range = "xsd:double" }));
        await Created(_atlas.PostAsJsonAsync($"{root}/relationship-types",
            new { name = "HasPump", baseType = "contains", label = "Has pump", sourceNodeType = "Site", targetNodeType = "Pump" }));
        await Created(_atlas.PostAsJsonAsync($"{maps}/", new { name = "assets" }));
        await Created(_atlas.PostAsJsonAsync($"{maps}/assets/instances",
            new { id = "site", name = "Site", type = Uri("Site"), instanceId = "S-1", label = "Main site" }));
        // One templated instance: mapping n over 1-3 expands [n] to give P-1, P-2 and P-3, each
        // with Speed fixed at 1450.
        await Created(_atlas.PostAsJsonAsync($"{maps}/assets/instances", new
        {
            id = "pumps", name = "Pumps", type = Uri("Pump"), instanceId = "P-[n]", label = "Pump [n]",
            map = new[] { new { name = "n", data = "1-3" } },
            properties = new Dictionary<string, object> { [Uri("Speed")] = new[] { new { type = "StaticStrategy", value = "1450" } } },
        }));
        // Three relationship instances, S-1-P-1 to S-1-P-3, link the site to each pump.
        await Created(_atlas.PostAsJsonAsync($"{maps}/assets/instances", new
        {
            id = "haspump", name = "HasPump", type = Uri("HasPump"), instanceId = "S-1-P-[n]",
            source = "S-1", target = "P-[n]", map = new[] { new { name = "n", data = "1-3" } },
        }));
        // Compiling the world answers 200 rather than 201, so this call does not go through
        // Created.
        Assert.Equal(HttpStatusCode.OK, (await _atlas.PutAsync($"{root}/world", null)).StatusCode);
    }

    private static async Task Created(Task<HttpResponseMessage> request)
    {
        var response = await request;
        // The failure message carries the numeric status and the response body, so a refused
        // definition shows Atlas's reason.
        Assert.True(response.StatusCode == HttpStatusCode.Created, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
    }

    /// <summary>A node's children; its id travels base64url-encoded in the route segment.</summary>
    private async Task<JsonArray> ChildrenAsync(string sourceId, JsonNode node)
    {
        // Base64url keeps any '/' in the id from splitting the route segment.
        var encoded = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(node["id"]!.GetValue<string>()));
        return (await _explorer.GetFromJsonAsync<JsonArray>($"/app/sources/{sourceId}/nodes/{encoded}/children"))!;
    }

    private async Task<JsonObject> TestConnectionAsync(JsonObject settings)
    {
        // The endpoint answers 200 whether or not Atlas was reached; the outcome is in the body's
        // success and errors members.
        var response = await _explorer.PostAsJsonAsync($"/app/plugins/{ExplorerJobTests.AtlasType}/test", new { settings, instanceId = "" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonObject>())!;
    }

    private static async Task<JsonArray> Poll(Func<Task<JsonArray?>> read)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            // The read runs before the deadline check, so even a late attempt can still succeed.
            if (await read() is { } found) return found;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The Explorer read nothing from Atlas in time.");
            await Task.Delay(100);
        }
    }
}
