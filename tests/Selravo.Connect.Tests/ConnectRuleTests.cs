/*
 * Checks the rules behind Connect's jobs through its HTTP API and its ConnectorSupervisor service
 * on the shared Stack fixture. It covers how binding paths resolve to endpoints, what an unknown
 * path returns, how aliases are derived and kept unique, which requests are refused with which
 * status, and how hand edits to the config file surface as issues. AddAsync creates connectors and
 * asserts each creation's status, so tests can also post bodies that are meant to be refused.
 */
extern alias atlas;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Plugins;
using AtlasConnectors = atlas::Selravo.Atlas.Infrastructure.Connectors;

namespace Selravo.Connect.Tests;

/// <summary>The rules Connect's jobs rest on: route matching, residuals of unknown paths, aliases, refusals and issues.</summary>
[Collection(StackCollection.Name)]
public sealed class ConnectRuleTests(Stack stack)
{
    private readonly HttpClient _connect = stack.Connect.CreateClient();

    /// <summary>
    /// Returns the new id only when Created is expected; for refusals it returns an empty string.
    /// </summary>
    private async Task<string> AddAsync(object body, HttpStatusCode expected = HttpStatusCode.Created)
    {
        var response = await _connect.PostAsJsonAsync("/app/connectors", body);
        Assert.Equal(expected, response.StatusCode);
        return expected == HttpStatusCode.Created ? (await response.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>() : "";
    }

    [Fact]
    public async Task Reads_and_subscriptions_route_by_exact_path_then_by_template_and_an_unknown_path_owes_everything_back()
    {
        await using var server = new ReadingsServer();
        server.Add(DateTime.UtcNow.AddMinutes(-1), 3.0, "B");
        var column = new JsonObject { ["Name"] = "speed", ["Path"] = "$[*].speed", ["Type"] = "double" };
        // Two endpoints on one server: the exact path readings, and the template
        // lines/[line:string], whose line segment goes into the outgoing query as line.
        var id = await AddAsync(new
        {
            type = "IETF.Http", name = "Routes",
            settings = new JsonObject
            {
                ["BaseUrl"] = server.BaseUrl,
                ["Endpoints"] = new JsonArray(
                    new JsonObject { ["BindingPath"] = "readings", ["Path"] = "/readings", ["TimestampPath"] = "$[*].t", ["Columns"] = new JsonArray(column.DeepClone()) },
                    new JsonObject { ["BindingPath"] = "lines/[line:string]", ["Path"] = "/readings?line=[params.line]", ["TimestampPath"] = "$[*].t", ["Columns"] = new JsonArray(column.DeepClone()) }),
            },
        });
        await _connect.PatchAsJsonAsync($"/app/connectors/{id}/enabled", new { enabled = true });
        var registry = stack.Atlas.Services.GetRequiredService<AtlasConnectors.IConnectorRegistry>();
        // Waits on the template path before reading, so the reads below find the connector
        // deployed.
        await Loopback.Until(() => Task.FromResult(registry.TryResolve($"{id}/lines/B", out var r) ? r : null), 20, "Atlas to route the template");
        // The reads below go to Connect's supervisor directly, without Atlas in between.
        var supervisor = stack.Connect.Services.GetRequiredService<ConnectorSupervisor>();

        Assert.Equal(1, supervisor.GetRange(new ConnectorRangeRequest($"{id}/readings", PushdownRequest.Empty)).Rows.RowCount);
        // Drains earlier queries so the template read's query is the only one left.
        while (server.Queries.TryDequeue(out _)) { }
        Assert.Equal(1, supervisor.GetRange(new ConnectorRangeRequest($"{id}/lines/B", PushdownRequest.Empty)).Rows.RowCount);
        // The template read of lines/B sent B as the line query parameter.
        Assert.Equal("B", Assert.Single(server.Queries)["line"].ToString());

        var request = new PushdownRequest(new ComparePredicate(PushdownCompareOp.Gt, new FieldRefExpr(["speed"]), new DoubleLiteralExpr(1)), [], 5, null);
        // lines/B/extra has one segment too many for the template and matches no exact path.
        // Nothing is read, and the residual is the whole request, predicate and limit 5 alike.
        var unknown = supervisor.GetRange(new ConnectorRangeRequest($"{id}/lines/B/extra", request));
        Assert.Equal(0, unknown.Rows.RowCount);
        Assert.Equal(PushdownResidual.From(request), unknown.Residual);
        // A path with no endpoint is answered NotSupported.
        var ack = Assert.Single(supervisor.Subscribe([new SubscriptionRequest(Guid.NewGuid(), $"{id}/nothing", PushdownRequest.Empty, null)]));
        Assert.Equal(SubscriptionStatus.NotSupported, ack.Status);

        await _connect.DeleteAsync($"/app/connectors/{id}");
    }

    [Fact]
    public async Task Aliases_are_unique_and_derived_and_bad_requests_are_refused_with_their_reason()
    {
        var first = await AddAsync(new { type = "IETF.Http", name = "Line 1 Speeds!" });
        var second = await AddAsync(new { type = "IETF.Http", name = "Line 1 Speeds!" });
        var aliases = (await _connect.GetFromJsonAsync<JsonArray>("/app/connectors"))!
            .Where(c => c!["id"]!.GetValue<string>() is var i && (i == first || i == second))
            .Select(c => c!["alias"]!.GetValue<string>()).Order().ToArray();
        Assert.Equal(["line-1-speeds", "line-1-speeds-2"], aliases);

        // Taken aliases (in any case) and another connector's id are refused.
        await AddAsync(new { type = "IETF.Http", name = "x", alias = "LINE-1-SPEEDS" }, HttpStatusCode.Conflict);
        await AddAsync(new { type = "IETF.Http", name = "x", alias = first }, HttpStatusCode.Conflict);
        // Renaming the second connector onto the first's alias is refused too.
        var rename = await _connect.PutAsJsonAsync($"/app/connectors/{second}", new { name = "Second", alias = "line-1-speeds", description = "" });
        Assert.Equal(HttpStatusCode.Conflict, rename.StatusCode);

        // The type is set once; a name is required; unknown ids are not found.
        var untyped = await _connect.PostAsJsonAsync("/app/connectors", new { name = "no type" });
        // The refusal body names the offending field.
        Assert.Equal((HttpStatusCode.BadRequest, "type"), (untyped.StatusCode, (await untyped.Content.ReadFromJsonAsync<JsonObject>())!["field"]!.GetValue<string>()));
        // The type cannot be changed by a PUT, a whitespace-only name is refused, and an unknown
        // id gives 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.PutAsJsonAsync($"/app/connectors/{first}", new { name = "x", alias = "", description = "", type = "Selravo.Historian" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.PutAsJsonAsync($"/app/connectors/{first}", new { name = " ", alias = "", description = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _connect.PutAsJsonAsync("/app/connectors/con_none", new { name = "x", alias = "", description = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _connect.PatchAsJsonAsync("/app/connectors/con_none/enabled", new { enabled = true })).StatusCode);

        // Test needs a loaded type and, before an instance exists, candidate settings that are an object.
        Assert.Equal(HttpStatusCode.NotFound, (await _connect.PostAsJsonAsync("/app/plugins/No.Such/test", new { settings = new { } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.PostAsJsonAsync("/app/plugins/Selravo.Historian/test", new { settings = new[] { 1 } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.PostAsJsonAsync("/app/plugins/Selravo.Historian/test", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _connect.PostAsJsonAsync("/app/plugins/Selravo.Historian/test", new { instanceId = first, settings = new { } })).StatusCode);
        // An empty preview path and a missing activity path are both refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.PostAsJsonAsync($"/app/connectors/{first}/preview", new { bindingPath = "" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.GetAsync($"/app/connectors/{first}/routes/activity")).StatusCode);

        await _connect.DeleteAsync($"/app/connectors/{first}");
        await _connect.DeleteAsync($"/app/connectors/{second}");
    }

    [Fact]
    public async Task Hand_edited_duplicate_aliases_and_an_unknown_plugin_type_are_reported_as_issues()
    {
        // Edits connector.config directly, under the Config folder of Connect's root, bypassing
        // the API.
        var file = Path.Combine(stack.Connect.Root, "Config", "connector.config");
        var document = JsonNode.Parse(await File.ReadAllTextAsync(file))!.AsObject();
        var connectors = document["connectors"]!.AsObject();
        // The two aliases differ only in case, so they count as duplicates; the issue id uses the
        // lowercase alias.
        connectors["con_dup1"] = new JsonObject { ["alias"] = "twin", ["name"] = "One", ["type"] = "IETF.Http", ["enabled"] = false };
        connectors["con_dup2"] = new JsonObject { ["alias"] = "Twin", ["name"] = "Two", ["type"] = "IETF.Http", ["enabled"] = false };
        // Enabled with an unknown type, so the supervisor attempts to deploy it.
        connectors["con_ghost"] = new JsonObject { ["alias"] = "ghost", ["name"] = "Ghost", ["type"] = "No.Such.Plugin", ["enabled"] = true };
        await File.WriteAllTextAsync(file, document.ToJsonString());
        try
        {
            // Polls until Connect has reread the file and reported both issues.
            var issues = await Loopback.Until(async () =>
            {
                var list = (await _connect.GetFromJsonAsync<JsonArray>("/app/issues"))!.Select(i => i!["id"]!.GetValue<string>()).ToList();
                return list.Contains("config:duplicate-alias:twin") && list.Contains("config:con_ghost:unknown-type") ? list : null;
            }, 20, "the issues");
            // The supervisor holds it faulted, cooling down until its next retry, with the reason.
            var status = (await _connect.GetFromJsonAsync<JsonObject>("/app/connectors/con_ghost/status"))!["status"]!;
            Assert.Equal("CoolingDown", status["overall"]!.GetValue<string>());
            Assert.Contains("No.Such.Plugin", status.ToJsonString());
        }
        finally
        {
            // Deleted through the API so the three hand-added entries are removed even when an
            // assertion fails.
            foreach (var id in new[] { "con_dup1", "con_dup2", "con_ghost" })
                await _connect.DeleteAsync($"/app/connectors/{id}");
        }
    }
}
