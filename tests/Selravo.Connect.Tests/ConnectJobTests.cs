/*
 * End-to-end tests that drive Connect's HTTP API on the shared Stack fixture while asserting on
 * Atlas's services, resolved from Atlas's dependency injection container. Most tests deploy an
 * IETF.Http connector against a ReadingsServer with HttpSettings. DeployAsync then waits until
 * Atlas's connector registry can route the binding path, because the advertisement reaches Atlas
 * asynchronously. Range reads and subscriptions go through Atlas's dispatchers, and the tests
 * check rows, residuals and the query parameters the ReadingsServer received. Connect and Atlas
 * are shared across the collection, so tests find their connectors by id, filter events by
 * subscription id and delete what they create.
 */
extern alias atlas;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using AtlasConnectors = atlas::Selravo.Atlas.Infrastructure.Connectors;

namespace Selravo.Connect.Tests;

/// <summary>
/// One test per job of Connect, through its own Program dialling Atlas's own Program, with the HTTP
/// connector against the test's JSON endpoint and the Historian connector against the Historian's
/// own Program.
/// </summary>
[Collection(StackCollection.Name)]
public sealed class ConnectJobTests(Stack stack)
{
    /// <summary>
    /// A single client on Connect's test host, used by every test of this instance.
    /// </summary>
    private readonly HttpClient _connect = stack.Connect.CreateClient();
    private T AtlasService<T>() where T : notnull => stack.Atlas.Services.GetRequiredService<T>();

    private static FieldRefExpr Field(string name) => new([name]);
    private static ComparePredicate Cmp(PushdownCompareOp op, string field, PushdownExpr value) => new(op, Field(field), value);

    /// <summary>
    /// Settings for one IETF.Http endpoint bound as "readings", whose rows come from the t, speed
    /// and line fields of the JSON array. The [from] and [to] placeholders in the default query
    /// parameters carry the read window, sent as Unix milliseconds per RequestTimestampFormat.
    /// PollInterval paces subscription polling; the live test passes 300 ms instead of ten seconds.
    /// </summary>
    private static JsonObject HttpSettings(ReadingsServer server, string pollInterval = "00:00:10") => new()
    {
        ["BaseUrl"] = server.BaseUrl,
        ["Subscription"] = new JsonObject { ["PollInterval"] = pollInterval, ["AllowedLatency"] = "00:00:00" },
        ["Endpoints"] = new JsonArray(new JsonObject
        {
            ["BindingPath"] = "readings",
            ["Path"] = "/readings",
            ["TimestampPath"] = "$[*].t",
            ["RequestTimestampFormat"] = "UnixMilliseconds",
            ["Columns"] = new JsonArray(
                new JsonObject { ["Name"] = "speed", ["Path"] = "$[*].speed", ["Type"] = "double" },
                new JsonObject { ["Name"] = "line", ["Path"] = "$[*].line", ["Type"] = "string" }),
        }),
        ["DefaultQueryParams"] = new JsonObject { ["from"] = "[from]", ["to"] = "[to]" },
    };

    /// <summary>Adds and enables a connector, then waits until Atlas can route <paramref name="path"/> of it.</summary>
    private async Task<(string Id, AtlasConnectors.ConnectorRoute Route)> DeployAsync(string type, string name, JsonObject settings, Func<string, string> path)
    {
        // Creation alone leaves the connector disabled, as the first test's listing shows; the
        // PATCH below is what deploys it.
        var created = await _connect.PostAsJsonAsync("/app/connectors", new { type, name, settings });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        Assert.Equal(HttpStatusCode.NoContent, (await _connect.PatchAsJsonAsync($"/app/connectors/{id}/enabled", new { enabled = true })).StatusCode);

        var registry = AtlasService<AtlasConnectors.IConnectorRegistry>();
        // Polls the registry until it resolves path(id), then returns that route. The path
        // function receives the new id because binding paths are prefixed with it, as in id +
        // "/readings". The wait gives up after a limit of 30, reporting the given label.
        var route = await Loopback.Until(() => Task.FromResult(registry.TryResolve(path(id), out var r) ? r : null), 30, $"Atlas to route {path(id)}");
        return (id, route);
    }

    [Fact]
    public async Task Connectors_are_created_read_edited_enabled_and_deleted_beside_the_plugin_catalogue()
    {
        // In the plug-in catalogue, the Historian type has a settings schema and a connection
        // test, while the HTTP type has no schema and its schema route answers 404.
        var plugins = (await _connect.GetFromJsonAsync<JsonArray>("/app/plugins"))!;
        var historian = plugins.Single(p => p!["typeName"]!.GetValue<string>() == "Selravo.Historian")!;
        var http = plugins.Single(p => p!["typeName"]!.GetValue<string>() == "IETF.Http")!;
        Assert.True(historian["hasSchema"]!.GetValue<bool>() && historian["supportsTest"]!.GetValue<bool>());
        Assert.False(http["hasSchema"]!.GetValue<bool>());
        var schema = await _connect.GetStringAsync("/app/plugins/Selravo.Historian/schema");
        Assert.Contains("Datasets", schema);
        Assert.Equal(HttpStatusCode.NotFound, (await _connect.GetAsync("/app/plugins/IETF.Http/schema")).StatusCode);

        // A type is tested before an instance of it exists, against the running Historian.
        var test = await _connect.PostAsJsonAsync("/app/plugins/Selravo.Historian/test", new
        {
            settings = new
            {
                Host = "127.0.0.1", Port = stack.Historian.Port, UseTls = false, Auth = new { Mode = "Off" },
                Datasets = new { plant = new { Dataset = "Plant" } },
            },
        });
        // The whole verdict is passed as the assertion message, so a failed check shows its
        // reason.
        var verdict = (await test.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.True(verdict["success"]!.GetValue<bool>(), verdict.ToJsonString());

        // Created with minimal settings and no Datasets; it stays disabled until the PATCH further
        // down.
        var created = await _connect.PostAsJsonAsync("/app/connectors", new
        {
            type = "Selravo.Historian", name = "Plant historian",
            settings = new { Host = "127.0.0.1", Port = stack.Historian.Port, UseTls = false },
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();

        // The new connector lists under the given name and type, not enabled.
        var listed = (await _connect.GetFromJsonAsync<JsonArray>("/app/connectors"))!.Single(c => c!["id"]!.GetValue<string>() == id)!;
        Assert.Equal(("Plant historian", "Selravo.Historian", false), (listed["name"]!.GetValue<string>(), listed["type"]!.GetValue<string>(), listed["enabled"]!.GetValue<bool>()));
        Assert.Contains("Datasets", await _connect.GetStringAsync($"/app/connectors/{id}/settings/schema"));
        var storedText = await _connect.GetStringAsync($"/app/connectors/{id}/settings");
        var stored = JsonNode.Parse(storedText)!;
        // Stored settings sit under "Settings" with camel-case keys, so the posted Port reads back
        // as port.
        Assert.Equal(stack.Historian.Port, stored["Settings"]!["port"]!.GetValue<int>());

        // A PUT replaces name, alias, description and settings together. ClientName is added here
        // so the next settings read can show the replacement was stored.
        var renamed = await _connect.PutAsJsonAsync($"/app/connectors/{id}", new
        {
            name = "Line historian", alias = "line-historian", description = "the line",
            settings = new { Host = "127.0.0.1", Port = stack.Historian.Port, UseTls = false, ClientName = "tests" },
        });
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await _connect.PatchAsJsonAsync($"/app/connectors/{id}/enabled", new { enabled = true })).StatusCode);
        // Polls the status until it carries a plugin object, which marks the instance as deployed.
        var status = await Loopback.Until(async () =>
        {
            var s = await _connect.GetFromJsonAsync<JsonObject>($"/app/connectors/{id}/status");
            return s!["plugin"] is JsonObject ? s : null;
        }, 20, "the instance to deploy");
        // The status reflects the renamed connector, its alias, and the enable done above.
        Assert.Equal(("Line historian", "line-historian", true), (status["name"]!.GetValue<string>(), status["alias"]!.GetValue<string>(), status["enabled"]!.GetValue<bool>()));
        Assert.True(status["connectionTestSupported"]!.GetValue<bool>());
        Assert.False(status["previewSupported"]!.GetValue<bool>());
        Assert.Equal("tests", JsonNode.Parse(await _connect.GetStringAsync($"/app/connectors/{id}/settings"))!["Settings"]!["clientName"]!.GetValue<string>());

        // Neither plug-in previews; the route says so rather than failing.
        Assert.Equal(HttpStatusCode.BadRequest, (await _connect.PostAsJsonAsync($"/app/connectors/{id}/preview", new { bindingPath = id + "/x" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _connect.GetAsync($"/app/connectors/{id}/routes/activity?path={id}/x")).StatusCode);

        // The first delete removes the connector; the second delete and the status read then
        // answer 404.
        Assert.Equal(HttpStatusCode.NoContent, (await _connect.DeleteAsync($"/app/connectors/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _connect.DeleteAsync($"/app/connectors/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _connect.GetAsync($"/app/connectors/{id}/status")).StatusCode);
    }

    [Fact]
    public async Task The_connection_check_shows_a_reachable_connector_connected_and_an_unreachable_one_retrying()
    {
        await using var server = new ReadingsServer();
        var (reachable, _) = await DeployAsync("IETF.Http", "Reachable", HttpSettings(server), i => i + "/readings");
        var deadSettings = HttpSettings(server);
        // Same settings, but with a base URL on a loopback port taken from Loopback.FreePort.
        // DeployAsync still returns for it, because Atlas routes the path whether or not the
        // endpoint answers.
        deadSettings["BaseUrl"] = $"http://127.0.0.1:{Loopback.FreePort()}";
        var (unreachable, _) = await DeployAsync("IETF.Http", "Unreachable", deadSettings, i => i + "/readings");

        JsonObject StatusOf(JsonArray list, string id) => list.Single(c => c!["id"]!.GetValue<string>() == id)!["status"]!.AsObject();
        // Both statuses come from one list response, so each poll judges them together. It stops
        // only when the reachable connector is Running and Connected and the unreachable one is
        // Retrying with a reason.
        await Loopback.Until(async () =>
        {
            var list = (await _connect.GetFromJsonAsync<JsonArray>("/app/connectors"))!;
            var (up, down) = (StatusOf(list, reachable), StatusOf(list, unreachable));
            return up["overall"]!.GetValue<string>() == "Running" && up["connection"]?.GetValue<string>() == "Connected"
                && down["connection"]?.GetValue<string>() == "Retrying" && down["connectionReason"] is not null ? list : null;
        }, 20, "the connection checks to land in the connector list");
        await _connect.DeleteAsync($"/app/connectors/{reachable}");
        await _connect.DeleteAsync($"/app/connectors/{unreachable}");
    }

    [Fact]
    public async Task The_host_glue_answers_who_is_signed_in_keeps_logins_local_and_records_activity()
    {
        var me = (await _connect.GetFromJsonAsync<JsonObject>("/app/me"))!;
        // Sign-in is off: every caller is the local administrator.
        Assert.Equal(("local", true), (me["userId"]!.GetValue<string>(), me["isAdmin"]!.GetValue<bool>()));
        // With sign-in off, the auth check succeeds with no content.
        Assert.Equal(HttpStatusCode.NoContent, (await _connect.GetAsync("/app/_authcheck")).StatusCode);
        // Auto-redirect is off so that the Location header of the login redirect can be read.
        var noRedirect = stack.Connect.CreateClient(new() { AllowAutoRedirect = false });
        // A local return path is kept as the redirect target.
        Assert.Equal("/connectors", (await noRedirect.GetAsync("/app/login?returnUrl=/connectors")).Headers.Location!.OriginalString);
        // A protocol-relative return URL that would leave the host falls back to "/".
        Assert.Equal("/", (await noRedirect.GetAsync("/app/login?returnUrl=//elsewhere.example")).Headers.Location!.OriginalString);

        await using var server = new ReadingsServer();
        var (id, _) = await DeployAsync("IETF.Http", "Recorded", HttpSettings(server), i => i + "/readings");
        // Polls the activity history until it mentions the new connector's id; the deploy is then
        // expected to show a Running state.
        var activity = await Loopback.Until(async () =>
        {
            var text = await _connect.GetStringAsync("/app/activity");
            return text.Contains(id) ? text : null;
        }, 20, "the deploy in the activity history");
        Assert.Contains("Running", activity);
        await _connect.DeleteAsync($"/app/connectors/{id}");
    }

    [Fact]
    public async Task The_link_to_Atlas_advertises_the_datasources_and_follows_their_changes()
    {
        await using var server = new ReadingsServer();
        var (id, route) = await DeployAsync("IETF.Http", "Advertised", HttpSettings(server), i => i + "/readings");

        // The serial identifies this Connect in Atlas's registry. The connector's datasource
        // inside its advertisement is keyed "http:" plus the connector id.
        var serial = stack.Connect.Services.GetRequiredService<ConnectorInstance>().Serial;
        var registered = AtlasService<AtlasConnectors.IConnectorRegistry>().Snapshot().Single(c => c.Advertisement.ConnectorId == serial);
        var datasource = registered.Advertisement.Datasources.Single(d => d.DatasourceId == "http:" + id);
        Assert.Equal([id + "/readings"], datasource.BindingPaths);
        // The route DeployAsync got belongs to the same connection as the registered
        // advertisement.
        Assert.Equal(registered.ConnectionId, route.ConnectionId);

        // Atlas's own pages show the connector, and the Atlas target its link as connected.
        var atlas = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{stack.Atlas.Port}") };
        Assert.Contains(serial, await atlas.GetStringAsync("/app/connectors"));
        var target = (await _connect.GetFromJsonAsync<JsonArray>("/app/atlases"))!.Single(a => a!["id"]!.GetValue<string>() == ConnectServer.AtlasTarget)!;
        Assert.Equal("Running", target["status"]!["overall"]!.GetValue<string>());

        // Disabling the connector re-advertises without its datasource.
        await _connect.PatchAsJsonAsync($"/app/connectors/{id}/enabled", new { enabled = false });
        // The poll ends once TryResolve fails, returning "gone" as its non-null result.
        await Loopback.Until(() => Task.FromResult(AtlasService<AtlasConnectors.IConnectorRegistry>().TryResolve(id + "/readings", out _) ? null : "gone"), 20, "the route to leave Atlas");
    }

    [Fact]
    public async Task After_Atlas_restarts_behind_its_address_the_connector_advertises_again_to_the_new_Atlas()
    {
        // A relay that forwards to the shared Atlas until switched, plus a second AtlasServer
        // ready to take over.
        await using var relay = new TcpSwitch(stack.Atlas.Port);
        await using var restarted = new AtlasServer();
        // This ConnectServer knows only the relay's port, so both Atlas instances sit behind the
        // same address for it.
        await using var connect = new ConnectServer(relay.Port);
        await using var server = new ReadingsServer();
        var client = connect.CreateClient();
        var created = await client.PostAsJsonAsync("/app/connectors", new { type = "IETF.Http", name = "Restart", settings = HttpSettings(server) });
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        await client.PatchAsJsonAsync($"/app/connectors/{id}/enabled", new { enabled = true });
        var before = stack.Atlas.Services.GetRequiredService<AtlasConnectors.IConnectorRegistry>();
        // Before the switch, the first Atlas must route the connector.
        await Loopback.Until(() => Task.FromResult(before.TryResolve(id + "/readings", out var r) ? r : null), 30, "the first Atlas to route it");

        // Points the relay at the second Atlas, as if the Atlas behind the address had restarted.
        relay.Switch(restarted.Port);

        var after = restarted.Services.GetRequiredService<AtlasConnectors.IConnectorRegistry>();
        // The connector must advertise again to the new Atlas, and the first Atlas must drop the
        // route, each within the limit.
        await Loopback.Until(() => Task.FromResult(after.TryResolve(id + "/readings", out var r) ? r : null), 30, "the restarted Atlas to route it");
        await Loopback.Until(() => Task.FromResult(before.TryResolve(id + "/readings", out _) ? null : "gone"), 30, "the first Atlas to drop it");
    }

    [Fact]
    public async Task An_Atlas_range_read_of_the_HTTP_connector_pushes_the_time_window_and_returns_the_rest_as_residual()
    {
        await using var server = new ReadingsServer();
        // t0 is ten minutes back, with reading 1.5 "A" at t0 and 2.5 "B" a minute later.
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        server.Add(t0, 1.5, "A");
        server.Add(t0.AddMinutes(1), 2.5, "B");
        var (id, route) = await DeployAsync("IETF.Http", "Range", HttpSettings(server), i => i + "/readings");

        var speedAbove2 = Cmp(PushdownCompareOp.Gt, "speed", new DoubleLiteralExpr(2));
        var from = t0.AddMinutes(-1);
        var to = t0.AddMinutes(5);
        // The window runs from t0 minus 1 minute to t0 plus 5 minutes, both ends inclusive, and
        // adds speed > 2, a filter on a data column.
        var pushdown = new PushdownRequest(new AndPredicate([
            Cmp(PushdownCompareOp.Gte, "Timestamp", new DateTimeLiteralExpr(from.Ticks)),
            Cmp(PushdownCompareOp.Lte, "Timestamp", new DateTimeLiteralExpr(to.Ticks)),
            speedAbove2]), [], null, null);
        // Drains queries made before this read, so Assert.Single below sees only the range read's
        // request.
        while (server.Queries.TryDequeue(out _)) { }

        var response = await AtlasService<AtlasConnectors.IConnectorBackfillDispatcher>()
            .GetRangeAsync(route, new ConnectorRangeRequest(id + "/readings", pushdown), CancellationToken.None);

        // Both readings come back, 1.5 included, because the speed filter is not applied at the
        // source.
        Assert.Equal(2, response.Rows.RowCount);
        Assert.Equal([t0.Ticks, t0.AddMinutes(1).Ticks], response.Rows.Columns.OfType<DateTimeColumn>().Single(c => c.Name == "Timestamp").Ticks);
        Assert.Equal([1.5, 2.5], response.Rows.Columns.OfType<DoubleColumn>().Single(c => c.Name == "speed").Values);
        Assert.Equal(["A", "B"], response.Rows.Columns.OfType<StringColumn>().Single(c => c.Name == "line").Values);
        // The server scoped the window; the value filter is Atlas's to apply.
        Assert.Equal(speedAbove2, response.Residual.Predicate);
        // The one request carried the window bounds as Unix milliseconds in from and to. from and
        // to derive from UtcNow, so DateTimeOffset gives them a zero offset.
        var query = Assert.Single(server.Queries);
        Assert.Equal((new DateTimeOffset(from).ToUnixTimeMilliseconds(), new DateTimeOffset(to).ToUnixTimeMilliseconds()),
            (long.Parse(query["from"]!), long.Parse(query["to"]!)));
        // Connect's route activity records the pull.
        Assert.Contains("2", await _connect.GetStringAsync($"/app/connectors/{id}/routes/activity?path={id}/readings"));
    }

    [Fact]
    public async Task An_API_key_set_as_a_query_parameter_goes_out_with_the_range_read()
    {
        await using var server = new ReadingsServer();
        var settings = HttpSettings(server);
        // ApiKeyQuery auth is set to add a query parameter named key with the value k-123.
        settings["Auth"] = new JsonObject { ["Type"] = "ApiKeyQuery", ["QueryParam"] = "key", ["Value"] = "k-123" };
        var (id, route) = await DeployAsync("IETF.Http", "Keyed", settings, i => i + "/readings");
        // Drains earlier requests so the only one left after the read is the range read itself.
        while (server.Queries.TryDequeue(out _)) { }

        var now = DateTime.UtcNow;
        var pushdown = new PushdownRequest(new AndPredicate([
            Cmp(PushdownCompareOp.Gte, "Timestamp", new DateTimeLiteralExpr(now.AddMinutes(-5).Ticks)),
            Cmp(PushdownCompareOp.Lte, "Timestamp", new DateTimeLiteralExpr(now.Ticks))]), [], null, null);
        await AtlasService<AtlasConnectors.IConnectorBackfillDispatcher>()
            .GetRangeAsync(route, new ConnectorRangeRequest(id + "/readings", pushdown), CancellationToken.None);

        Assert.Equal("k-123", Assert.Single(server.Queries)["key"].ToString());
        await _connect.DeleteAsync($"/app/connectors/{id}");
    }

    [Fact]
    public async Task An_Atlas_range_read_of_the_Historian_connector_returns_the_written_values()
    {
        var historian = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{stack.Historian.Port}") };
        var now = DateTime.UtcNow;
        // Writes two points, 20.5 and 21.0, to the Historian's Plant dataset for tag
        // Line1.Temperature through the Historian's own API.
        var write = await historian.PostAsJsonAsync("/api/datasets/Plant/data", new Dictionary<string, object[]>
        {
            ["Line1.Temperature"] = [new { t = now.AddMinutes(-3), v = 20.5, q = 192 }, new { t = now.AddMinutes(-2), v = 21.0, q = 192 }],
        });
        Assert.Equal(HttpStatusCode.OK, write.StatusCode);

        var settings = new JsonObject
        {
            ["Host"] = "127.0.0.1", ["Port"] = stack.Historian.Port, ["UseTls"] = false,
            ["Auth"] = new JsonObject { ["Mode"] = "Off" },
            ["Datasets"] = new JsonObject { ["plant"] = new JsonObject { ["Dataset"] = "Plant" } },
        };
        // The binding path is the connector id, then Plant, then the tag name.
        var (id, route) = await DeployAsync("Selravo.Historian", "Historian", settings, i => i + "/Plant/Line1.Temperature");

        var above21 = Cmp(PushdownCompareOp.Gte, "Value", new DoubleLiteralExpr(21));
        // The request has only a lower time bound plus Value >= 21.
        var pushdown = new PushdownRequest(new AndPredicate([
            Cmp(PushdownCompareOp.Gte, "Timestamp", new DateTimeLiteralExpr(now.AddMinutes(-5).Ticks)),
            above21]), [], null, null);
        var response = await AtlasService<AtlasConnectors.IConnectorBackfillDispatcher>()
            .GetRangeAsync(route, new ConnectorRangeRequest(id + "/Plant/Line1.Temperature", pushdown), CancellationToken.None);

        var value = response.Rows.Columns.OfType<DoubleColumn>().Single(c => c.Name == "Value");
        // Only non-null values are compared, and a null Nulls array means no value is null. Both
        // points come back, 20.5 included, and the Value filter returns as residual.
        Assert.Equal([20.5, 21.0], value.Values.Where((_, i) => value.Nulls is null || !value.Nulls[i]));
        Assert.Equal(above21, response.Residual.Predicate);
    }

    [Fact]
    public async Task A_live_subscription_from_Atlas_delivers_the_snapshot_new_values_and_heartbeats()
    {
        await using var server = new ReadingsServer();
        server.Add(DateTime.UtcNow.AddSeconds(-5), 1.0, "A");
        // A 300 ms poll interval lets updates and heartbeats arrive within the wait limits.
        var (id, route) = await DeployAsync("IETF.Http", "Live", HttpSettings(server, pollInterval: "00:00:00.300"), i => i + "/readings");

        var receiver = AtlasService<AtlasConnectors.IConnectorSubscriptionReceiver>();
        // The receiver is shared, so each handler keeps only events carrying this subscription id.
        // Rows and statuses go into concurrent queues and watermarks are counted with Interlocked,
        // because the handlers run off the test's thread.
        var rows = new System.Collections.Concurrent.ConcurrentQueue<AtlasConnectors.SubscriptionRowsReceived>();
        var statuses = new System.Collections.Concurrent.ConcurrentQueue<SubscriptionStatus>();
        var watermarks = 0;
        var subscriptionId = Guid.NewGuid();
        void OnRows(AtlasConnectors.SubscriptionRowsReceived e) { if (e.SubscriptionId == subscriptionId) rows.Enqueue(e); }
        void OnStatus(AtlasConnectors.SubscriptionStatusReceived e) { if (e.SubscriptionId == subscriptionId) statuses.Enqueue(e.Status); }
        void OnWatermark(AtlasConnectors.SubscriptionWatermarkReceived e) { if (e.SubscriptionId == subscriptionId) Interlocked.Increment(ref watermarks); }
        receiver.RowsReceived += OnRows;
        receiver.StatusReceived += OnStatus;
        receiver.WatermarkReceived += OnWatermark;
        var dispatcher = AtlasService<AtlasConnectors.IConnectorSubscriptionDispatcher>();
        try
        {
            // An empty pushdown asks for the whole stream, unfiltered.
            var acks = await dispatcher.SubscribeAsync(route, new[] { new SubscriptionRequest(subscriptionId, id + "/readings", PushdownRequest.Empty, "live test") }, CancellationToken.None);
            Assert.Equal(SubscriptionStatus.Active, Assert.Single(acks).Status);

            // The first rows must be the snapshot of the one existing reading.
            var snapshot = await Loopback.Until(() => Task.FromResult(rows.FirstOrDefault()), 20, "the snapshot");
            Assert.Equal((EmitKind.Snapshot, 1), (snapshot.Kind, snapshot.Rows.RowCount));
            await Loopback.Until(() => Task.FromResult(statuses.Contains(SubscriptionStatus.SnapshotComplete) ? "done" : null), 20, "SnapshotComplete");
            // A watermark is expected even before any new data arrives.
            await Loopback.Until(() => Task.FromResult(Volatile.Read(ref watermarks) > 0 ? "beat" : null), 20, "a watermark");

            // The new reading must arrive as an Update carrying only 7.5.
            server.Add(DateTime.UtcNow, 7.5, "B");
            var update = await Loopback.Until(() => Task.FromResult(rows.FirstOrDefault(r => r.Kind == EmitKind.Update)), 20, "the new value");
            Assert.Equal([7.5], update.Rows.Columns.OfType<DoubleColumn>().Single(c => c.Name == "speed").Values);
        }
        finally
        {
            // Unsubscribes, detaches the handlers and deletes the connector even when an assertion
            // fails, so later tests see none of this subscription's events.
            await dispatcher.UnsubscribeAsync(route, new[] { subscriptionId }, CancellationToken.None);
            receiver.RowsReceived -= OnRows;
            receiver.StatusReceived -= OnStatus;
            receiver.WatermarkReceived -= OnWatermark;
            await _connect.DeleteAsync($"/app/connectors/{id}");
        }
    }
}
