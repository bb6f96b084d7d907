/*
 * Checks the Starter's configuration API end to end. Each test starts its own StarterHost on an
 * empty document and drives stacks, service instances, the type catalogue, the raw file and the
 * host settings over HTTP. Where a write matters, the test reads the services file on disk to see
 * what was saved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using static Selravo.Starter.Tests.StarterHost;

namespace Selravo.Starter.Tests;

[Collection(StarterCollection.Name)]
public sealed class ConfigurationTests
{
    [Fact]
    public async Task Stacks_and_service_instances_are_created_edited_and_deleted_with_seeded_and_validated_values()
    {
        await using var host = new StarterHost(Document([]));
        var client = await host.ClientAsync();

        Assert.Equal(HttpStatusCode.Created, (await client.PostAsJsonAsync("/app/stacks", new { name = " Line 2 " })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/app/stacks", new { name = "line 2" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/app/stacks", new { name = " " })).StatusCode);
        var stacks = await client.GetFromJsonAsync<JsonArray>("/app/stacks");
        var stackId = stacks!.Single(s => s!["name"]!.GetValue<string>() == "Line 2")!["id"]!.GetValue<string>();

        // A new instance: the type's defaults with the given values laid over them.
        var add = await client.PostAsJsonAsync($"/app/stacks/{stackId}/services/Selravo.Historian",
            new { rename = "Historian 2", values = new { Data = "/srv/h2" } });
        // The Location header addresses the new instance's values, which are read back, updated
        // and deleted through that same path.
        Assert.Equal(HttpStatusCode.Created, add.StatusCode);
        var location = add.Headers.Location!.ToString();
        var values = await client.GetFromJsonAsync<JsonObject>(location);
        Assert.Equal("/srv/h2", values!["Data"]!.GetValue<string>());
        // Values not given come from the type's defaults, such as the 4511 endpoint and the Pulse
        // client id Historian.
        Assert.Equal("http://localhost:4511", values["Kestrel"]!["Endpoints"]!["Http"]!["Url"]!.GetValue<string>());
        Assert.Equal("Historian", values["Pulse"]!["Auth"]!["ClientId"]!.GetValue<string>());

        // An invalid port, a taken name and an unknown type are refused.
        var badPort = new { rename = "Historian 3", values = new { Kestrel = new { Endpoints = new { Http = new { Url = "http://localhost:70000" } } } } };
        // Port 70000 is above 65535 and is refused on create, and port 0 is refused on update;
        // historian 2 clashes with Historian 2 regardless of case, and an unknown type gives 404
        // rather than 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/app/stacks/{stackId}/services/Selravo.Historian", badPort)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsJsonAsync(location, new { values = new { Pulse = new { Port = 0 } } })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync($"/app/stacks/{stackId}/services/Selravo.Historian", new { rename = "historian 2" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync($"/app/stacks/{stackId}/services/Selravo.Nothing", new { rename = "X" })).StatusCode);

        // One update can rename the instance and change its values.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync(location, new { rename = "Historian B", values = new { Data = "/srv/b" } })).StatusCode);
        Assert.Equal("/srv/b", (await client.GetFromJsonAsync<JsonObject>(location))!["Data"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PatchAsJsonAsync($"/app/stacks/{stackId}", new { name = "Line 3" })).StatusCode);

        // A stack goes only once it is empty.
        Assert.Equal(HttpStatusCode.Conflict, (await client.DeleteAsync($"/app/stacks/{stackId}")).StatusCode);
        // Deleting the instance empties the stack, after which the stack can be deleted.
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync(location)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync($"/app/stacks/{stackId}")).StatusCode);

        // The file on disk must hold neither the stack nor any service, which shows the deletes
        // were written to disk.
        var file = JsonNode.Parse(File.ReadAllText(host.ServicesPath))!;
        Assert.Null(file["stacks"]![stackId]);
        Assert.Empty(file["services"]!.AsObject());
    }

    [Fact]
    public async Task The_type_catalogue_lists_every_module_with_its_schema_and_defaults()
    {
        await using var host = new StarterHost(Document([]));
        var client = await host.ClientAsync();

        var types = await client.GetFromJsonAsync<JsonArray>("/app/types");
        // The catalogue lists the module types in the registry's order, each with a non-empty
        // icon.
        Assert.Equal(StandIns.Modules.Select(m => m.TypeName), types!.Select(t => t!["type"]!.GetValue<string>()));
        Assert.All(types!, t => Assert.False(string.IsNullOrEmpty(t!["icon"]!.GetValue<string>())));

        var schema = await client.GetStringAsync("/app/types/Selravo.Historian/schema");
        Assert.Contains("Kestrel", schema);
        // The type name is matched without case, so selravo.pulse finds the type, and its defaults
        // contain 4541.
        var defaults = await client.GetFromJsonAsync<JsonObject>("/app/types/selravo.pulse/defaults");
        Assert.Contains("4541", defaults!.ToJsonString());

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/app/types/Selravo.Nothing/schema")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/app/types/Selravo.Nothing/defaults")).StatusCode);
    }

    [Fact]
    public async Task The_raw_config_and_the_host_settings_are_read_and_saved()
    {
        await using var host = new StarterHost(Document([]));
        var client = await host.ClientAsync();

        // The raw config arrives as a JSON string that holds the file text, so it is parsed a
        // second time.
        var raw = JsonNode.Parse((await client.GetFromJsonAsync<string>("/app/config"))!)!;
        raw["stacks"]!["stk_line9"] = new JsonObject { ["name"] = "Line 9" };
        var text = raw.ToJsonString();
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsync("/app/config", new StringContent(text, Encoding.UTF8, "application/json"))).StatusCode);
        // The save must write the text exactly as sent, with no reformatting.
        Assert.Equal(text, File.ReadAllText(host.ServicesPath));
        Assert.Contains((await client.GetFromJsonAsync<JsonArray>("/app/stacks"))!, s => s!["name"]!.GetValue<string>() == "Line 9");

        // A document with version 2.0.1, an array and a JSON null are each refused with 400, and
        // the file still holds the last good save.
        foreach (var bad in new[] { """{"version":"2.0.1","stacks":{}}""", "[1,2]", "null" })
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PutAsync("/app/config", new StringContent(bad, Encoding.UTF8, "application/json"))).StatusCode);
        Assert.Equal(text, File.ReadAllText(host.ServicesPath));

        // Host settings: the first start wrote the template; a save merges into it.
        var settings = await client.GetFromJsonAsync<JsonObject>("/app/host/settings");
        Assert.Equal("http://localhost:4501", settings!["Kestrel"]!["Endpoints"]!["Http"]!["Url"]!.GetValue<string>());
        // Saving only DetailedErrors merges into the stored settings: the Kestrel URL from the
        // first start survives, and the schema lists the key.
        Assert.Equal(HttpStatusCode.OK, (await client.PutAsync("/app/host/settings", new StringContent("""{"DetailedErrors":true}""", Encoding.UTF8, "application/json"))).StatusCode);
        settings = await client.GetFromJsonAsync<JsonObject>("/app/host/settings");
        Assert.True(settings!["DetailedErrors"]!.GetValue<bool>());
        Assert.Equal("http://localhost:4501", settings["Kestrel"]!["Endpoints"]!["Http"]!["Url"]!.GetValue<string>());
        Assert.Contains("DetailedErrors", await client.GetStringAsync("/app/host/settings/schema"));
    }
}
