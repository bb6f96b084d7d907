/*
 * Integration tests of the Explorer's HTTP API, run through one ExplorerHost shared by the class.
 * They cover the plug-in catalogue; creating, reading, updating, disabling and deleting sources;
 * folders and trends and the deletion guards between them; the activity history; request
 * validation; and the sign-in, instance and licence endpoints. Source details point at free
 * loopback ports, so deploys find nothing listening. Because the host is shared, each test creates
 * its own sources and folders and looks for its own ids rather than exact counts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Selravo.Explorer.Tests;

/// <summary>The Explorer's jobs through its own Program, sources pointing at nothing that answers.</summary>
public sealed class ExplorerJobTests(ExplorerHost host) : IClassFixture<ExplorerHost>
{
    /// <summary>
    /// Plug-in type names; AtlasSourceTests and the config migration tests also use them to name
    /// source types.
    /// </summary>
    internal const string HistorianType = "Selravo.Explorer.Source.Historian";
    internal const string AtlasType = "Selravo.Explorer.Source.Atlas";

    /// <summary>
    /// Created for each test instance from the shared fixture.
    /// </summary>
    private readonly HttpClient _client = host.CreateClient();

    /// <summary>A Historian source's details: the Historian at 127.0.0.1:<paramref name="port"/>, sign-in as <paramref name="mode"/>.</summary>
    internal static JsonObject HistorianDetails(int port, string mode = "Off") => new()
    {
        // Spelt as the schema's field ids, as the UI sends them.
        ["Host"] = "127.0.0.1", ["Port"] = port, ["UseTls"] = false, ["Auth"] = new JsonObject { ["Mode"] = mode },
    };

    [Fact]
    public async Task The_plugin_catalogue_lists_both_source_types_with_their_schema_and_defaults()
    {
        var plugins = await _client.GetFromJsonAsync<JsonArray>("/app/plugins");
        var types = plugins!.Select(p => p!["typeName"]!.GetValue<string>()).ToList();
        Assert.Contains(HistorianType, types);
        Assert.Contains(AtlasType, types);
        // Assert.All covers every plug-in the catalogue lists, not only the two named here.
        Assert.All(plugins!, p => Assert.True(p!["hasSchema"]!.GetValue<bool>() && p["supportsTest"]!.GetValue<bool>()));

        var schema = await _client.GetFromJsonAsync<JsonObject>($"/app/plugins/{HistorianType}/schema");
        var fields = schema!["fields"]!.AsArray().Select(f => f!["id"]!.GetValue<string>()).ToList();
        // Assert.Equal on the list checks order as well as names: Host, Port, UseTls, Auth.
        Assert.Equal(["Host", "Port", "UseTls", "Auth"], fields);

        var defaults = await _client.GetFromJsonAsync<JsonObject>($"/app/plugins/{HistorianType}/defaults");
        // The defaults differ from HistorianDetails: Port is 5000 and the auth mode is Host, where
        // the tests send Off.
        Assert.Equal(5000, defaults!["settings"]!["Port"]!.GetValue<int>());
        Assert.Equal("Host", defaults["settings"]!["Auth"]!["Mode"]!.GetValue<string>());

        // An unknown type name gives 404 rather than an empty schema.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/app/plugins/No.Such.Plugin/schema")).StatusCode);
    }

    [Fact]
    public async Task Sources_are_created_read_renamed_disabled_and_deleted()
    {
        // A port nothing listens on, so the source's background deploy cannot reach a Historian
        // while the calls below run.
        var port = KestrelHistorianHost.FreeLoopbackPort();
        var create = await _client.PostAsJsonAsync("/app/sources",
            new { type = HistorianType, name = "Crud historian", details = HistorianDetails(port) });
        Assert.Equal(HttpStatusCode.Created, create.StatusCode);
        var source = await create.Content.ReadFromJsonAsync<JsonObject>();
        var id = source!["i"]!.GetValue<string>();
        // The Location header points at the new source's own route.
        Assert.Equal($"/app/sources/{id}", create.Headers.Location!.OriginalString);

        var listed = await _client.GetFromJsonAsync<JsonArray>("/app/sources");
        Assert.Contains(listed!, s => s!["i"]!.GetValue<string>() == id && s["t"]!.GetValue<string>() == HistorianType);

        // PUT sends the name and the details together; the details are sent again unchanged, so
        // only the name differs.
        var rename = await _client.PutAsJsonAsync($"/app/sources/{id}",
            new { name = "Renamed historian", details = HistorianDetails(port) });
        Assert.Equal(HttpStatusCode.NoContent, rename.StatusCode);
        var read = await _client.GetFromJsonAsync<JsonObject>($"/app/sources/{id}");
        Assert.Equal("Renamed historian", read!["n"]!.GetValue<string>());
        Assert.Equal(port, read["d"]!["Port"]!.GetValue<int>());

        // Disabling is a separate PATCH; the status list reflects it, and metrics still answer 200
        // for a disabled source.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.PatchAsJsonAsync($"/app/sources/{id}/enabled", new { enabled = false })).StatusCode);
        var status = await _client.GetFromJsonAsync<JsonArray>("/app/sources/status");
        Assert.False(status!.Single(s => s!["id"]!.GetValue<string>() == id)!["enabled"]!.GetValue<bool>());
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/app/sources/{id}/metrics")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"/app/sources/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/app/sources/{id}")).StatusCode);
        // A second delete of the same id answers 404 rather than 204.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync($"/app/sources/{id}")).StatusCode);
    }

    [Fact]
    public async Task Folders_and_trends_are_created_updated_listed_and_deleted_and_guard_their_source()
    {
        var folder = await _client.PostAsJsonAsync("/app/folders", new { path = "Plant/Line 1" });
        Assert.Equal(HttpStatusCode.Created, folder.StatusCode);
        var line = await folder.Content.ReadFromJsonAsync<JsonObject>();
        var lineId = line!["id"]!.GetValue<string>();
        var plantId = line["parentId"]!.GetValue<string>();
        Assert.Equal("Line 1", line["name"]!.GetValue<string>());

        // The rename sends the parent id again alongside the new name.
        var renamed = await _client.PutAsJsonAsync($"/app/folders/{lineId}", new { name = "Line A", parentId = plantId });
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        Assert.Equal("Line A", (await _client.GetFromJsonAsync<JsonObject>($"/app/folders/{lineId}"))!["name"]!.GetValue<string>());

        // Source creation is not asserted here; the id is read straight from the response body.
        var source = await (await _client.PostAsJsonAsync("/app/sources", new
        {
            type = HistorianType, name = "Trend source", details = HistorianDetails(KestrelHistorianHost.FreeLoopbackPort()),
        })).Content.ReadFromJsonAsync<JsonObject>();
        var sourceId = source!["i"]!.GetValue<string>();

        var add = await _client.PostAsJsonAsync("/app/visuals", Trends.Visual("Temperatures", lineId, sourceId, "Plant", "T1"));
        Assert.Equal(HttpStatusCode.Created, add.StatusCode);
        // Creating a visual answers with its id as a bare JSON string, not as an object.
        var visualId = await add.Content.ReadFromJsonAsync<string>();
        var visual = await _client.GetFromJsonAsync<JsonObject>($"/app/visuals/{visualId}");
        Assert.Equal("Temperatures", visual!["name"]!.GetValue<string>());

        var update = await _client.PutAsJsonAsync($"/app/visuals/{visualId}", Trends.Visual("Temperatures 2", lineId, sourceId, "Plant", "T1"));
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // The visuals tree shows both the updated trend name and the renamed folder.
        var tree = await _client.GetStringAsync("/app/information/visuals");
        Assert.Contains("Temperatures 2", tree);
        Assert.Contains("Line A", tree);

        // A source a trend uses is kept unless the deletion is confirmed; a folder holding a trend stays.
        var refused = await _client.DeleteAsync($"/app/sources/{sourceId}");
        // Without confirm, the source delete is refused with 409, and the body's
        // referencingVisualIds includes this trend's id.
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Contains(visualId, (await refused.Content.ReadFromJsonAsync<JsonObject>())!["referencingVisualIds"]!.AsArray().Select(v => v!.GetValue<string>()));
        Assert.Equal(HttpStatusCode.Conflict, (await _client.DeleteAsync($"/app/folders/{lineId}")).StatusCode);
        // confirm=true deletes the source even though the trend still references it; the trend
        // itself stays and is deleted next.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"/app/sources/{sourceId}?confirm=true")).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"/app/visuals/{visualId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync($"/app/visuals/{visualId}")).StatusCode);
        // With the trend gone the folder can be deleted; the child goes before its parent.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"/app/folders/{lineId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"/app/folders/{plantId}")).StatusCode);
        // The folder list is read as raw text, so any mention of the id would fail the check.
        Assert.DoesNotContain(lineId, await _client.GetStringAsync("/app/folders"));
    }

    [Fact]
    public async Task A_source_only_a_trend_context_item_uses_is_guarded_too()
    {
        // Responses here are read without status checks; the guard on the source is what this test
        // asserts.
        var folder = await (await _client.PostAsJsonAsync("/app/folders", new { path = "Context" })).Content.ReadFromJsonAsync<JsonObject>();
        var source = await (await _client.PostAsJsonAsync("/app/sources", new
        {
            type = HistorianType, name = "Context source", details = HistorianDetails(KestrelHistorianHost.FreeLoopbackPort()),
        })).Content.ReadFromJsonAsync<JsonObject>();
        var sourceId = source!["i"]!.GetValue<string>();

        var trend = Trends.Visual("Context only", folder!["id"]!.GetValue<string>(), sourceId, "Plant", "T1");
        // A context item that references T2 on the same source, with all-null display settings.
        var item = new Shared.TrendContextItem(Trends.Reference(sourceId, "Plant", "T2"), "T2", "degC", 0, true, new Shared.TrendContextItemDisplay(null, null, null, null));
        // The trend is copied with empty bands and with this item as its only context item; the
        // delete below must still be refused with the trend listed.
        var add = await _client.PostAsJsonAsync("/app/visuals", trend with
        {
            Bands = new Dictionary<string, Shared.TrendBand>(),
            Context = trend.Context with { Items = new Dictionary<string, Shared.TrendContextItem> { ["context1"] = item } },
        });
        Assert.Equal(HttpStatusCode.Created, add.StatusCode);
        var visualId = await add.Content.ReadFromJsonAsync<string>();

        var refused = await _client.DeleteAsync($"/app/sources/{sourceId}");
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        Assert.Contains(visualId, (await refused.Content.ReadFromJsonAsync<JsonObject>())!["referencingVisualIds"]!.AsArray().Select(v => v!.GetValue<string>()));
    }

    [Fact]
    public async Task A_sources_deploy_is_listed_in_the_activity_history()
    {
        var create = await _client.PostAsJsonAsync("/app/sources",
            new { type = HistorianType, name = "Recorded historian", details = HistorianDetails(KestrelHistorianHost.FreeLoopbackPort()) });
        // The response status is not checked here; a failed create fails when the id is read.
        var id = (await create.Content.ReadFromJsonAsync<JsonObject>())!["i"]!.GetValue<string>();

        // The source deploys in the background: read the history until its event shows.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        // Each pass reads the whole activity list again and looks for an event whose entity id is
        // the new source's.
        while (!(await _client.GetFromJsonAsync<JsonArray>("/app/activity"))!.Any(e => e!["entity"]!["id"]!.GetValue<string>() == id))
        {
            // The deadline is asserted before each wait, so the loop fails about 15 s after
            // starting instead of spinning forever.
            Assert.True(DateTime.UtcNow < deadline, "The source's deploy never showed in the activity history.");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task A_source_with_an_unknown_auth_mode_or_no_type_is_refused_naming_the_field()
    {
        // An auth mode outside the accepted ones is refused with 400, and the refusal's field
        // gives the path down to the bad value.
        var badMode = await _client.PostAsJsonAsync("/app/sources",
            new { type = HistorianType, name = "Bad mode", details = HistorianDetails(5000, mode: "EbOn") });
        Assert.Equal(HttpStatusCode.BadRequest, badMode.StatusCode);
        var refusal = await badMode.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("details.Auth.Mode", refusal!["field"]?.GetValue<string>());

        // A body with no type member is also a 400, a different status from the unknown type
        // below.
        var noType = await _client.PostAsJsonAsync("/app/sources", new { name = "No type", details = HistorianDetails(5000) });
        Assert.Equal(HttpStatusCode.BadRequest, noType.StatusCode);

        // The validators answer 422 and name the field.
        var unknownType = await _client.PostAsJsonAsync("/app/sources", new { type = "No.Such.Plugin", name = "Unknown", details = new { } });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, unknownType.StatusCode);
        // The error keys are compared without regard to case, so either Type or type passes.
        Assert.Contains("Type", (await unknownType.Content.ReadFromJsonAsync<JsonObject>())!["errors"]!.AsObject().Select(e => e.Key), StringComparer.OrdinalIgnoreCase);

        // The refused source was not stored: its name is absent from the source list.
        Assert.DoesNotContain("Bad mode", await _client.GetStringAsync("/app/sources"));
    }

    [Fact]
    public async Task The_host_glue_answers_who_is_signed_in_the_instance_and_its_licence_and_keeps_sign_in_redirects_local()
    {
        // With auth off every caller is the local administrator.
        var me = await _client.GetFromJsonAsync<JsonObject>("/app/me");
        // The local user is an administrator, and the auth check answers 204 with no credentials
        // sent.
        Assert.Equal(("local", true), (me!["userId"]!.GetValue<string>(), me["isAdmin"]!.GetValue<bool>()));
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/app/_authcheck")).StatusCode);

        var instance = await _client.GetFromJsonAsync<JsonObject>("/app/instance");
        Assert.Equal("Explorer", instance!["component"]!.GetValue<string>());
        // The serial is expected as 32 lower-case hexadecimal characters.
        Assert.Matches("^[0-9a-f]{32}$", instance["serial"]!.GetValue<string>());
        // No licence was ever installed, and the stand-in Portal grants none.
        var license = await _client.GetFromJsonAsync<JsonObject>("/app/license");
        Assert.False(license!["licensed"]!.GetValue<bool>());

        // Auto-redirect is off, so the Location header of the login response can be inspected.
        using var noRedirects = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var away = await noRedirects.GetAsync("/app/login?returnUrl=https://elsewhere.example/steal");
        // A returnUrl on another host is replaced by the site root, while a local path is kept as
        // given.
        Assert.Equal((HttpStatusCode.Redirect, "/"), (away.StatusCode, away.Headers.Location!.OriginalString));
        var local = await noRedirects.GetAsync("/app/login?returnUrl=/trends/1");
        Assert.Equal("/trends/1", local.Headers.Location!.OriginalString);
    }
}
