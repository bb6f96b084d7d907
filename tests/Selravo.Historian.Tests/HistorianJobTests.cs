/*
 * End-to-end tests that drive the Historian through its HTTP endpoints, checking each job a client
 * relies on. They write points and read them back, manage datasets and tags, follow the
 * server-sent event stream and the SignalR subscribe hub, and watch collector heartbeats turn into
 * statuses. They also query the i3x API, the app back end and the HTTPS certificate. All tests
 * share one HistorianHost, so stored data outlives each test, and each test works in a dataset of
 * its own name so the others' data does not disturb its assertions. Small private helpers wrap the
 * request shapes and the event-stream parsing that several tests repeat.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Selravo.Historian.Shared;

namespace Selravo.Historian.Tests;

/// <summary>
/// xUnit builds one HistorianHost for the whole class and a new class instance per test, so each
/// test gets a fresh HttpClient while the server and its datasets stay shared.
/// </summary>
public sealed class HistorianJobTests(HistorianHost host) : IClassFixture<HistorianHost>
{
    /// <summary>
    /// Upper bound for every wait on pushed data or on a background sweep; once it passes, the read
    /// is cancelled or the poll stops, so the test fails instead of hanging.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    private readonly HttpClient _client = host.CreateClient();

    [Fact]
    public async Task Data_written_to_a_new_dataset_is_read_back_over_a_relative_window()
    {
        // Captured once so both points sit 3 and 2 minutes before the read, well inside the
        // one-hour window requested below.
        var now = DateTime.UtcNow;
        // Write bodies map each tag name to an array of points, each with t for timestamp, v for
        // value and q for quality.
        var body = new Dictionary<string, object[]>
        {
            ["Line1.Temperature"] =
            [
                new { t = now.AddMinutes(-3), v = 20.5, q = 192 },
                new { t = now.AddMinutes(-2), v = 21.0, q = 192 },
            ],
        };

        var write = await _client.PostAsJsonAsync("/api/datasets/Plant/data", body);
        Assert.Equal(HttpStatusCode.OK, write.StatusCode);
        // The response field a counts accepted points; both new, recent points are taken, giving
        // 2.
        Assert.Equal(2, (await write.Content.ReadFromJsonAsync<JsonObject>())!["a"]!.GetValue<int>());

        var read = await _client.GetFromJsonAsync<JsonObject>("/api/datasets/Plant/data/Line1.Temperature?relativeStart=-1h");
        // The window opens with the value in force before it: here none was ever written.
        var values = read!["d"]!.AsArray().Where(p => p!["v"] is not null).Select(p => p!["v"]!.GetValue<double>()).ToList();
        // Once the entry without a value is filtered out, exactly the two written values remain,
        // in time order.
        Assert.Equal([20.5, 21.0], values);

        // Read as a raw string and checked with Contains, because the shared host also lists
        // datasets made by other tests.
        var datasets = await _client.GetStringAsync("/api/datasets");
        Assert.Contains("Plant", datasets);
    }

    [Fact]
    public async Task Reading_a_tag_of_an_unknown_dataset_is_not_found()
    {
        // An unknown dataset gives 404 rather than an empty result.
        var read = await _client.GetAsync("/api/datasets/NoSuchDataset/data/Nothing?relativeStart=-1h");

        Assert.Equal(HttpStatusCode.NotFound, read.StatusCode);
    }

    [Fact]
    public async Task Datasets_are_created_updated_listed_and_deleted()
    {
        // The short keys ldt and lda show up in the app back end as lateDataTolerance and
        // lateDataAge, as the listing further down confirms.
        var create = await _client.PostAsJsonAsync("/api/datasets", new { n = "Crud", pa = 0, ps = 0, ldt = 250, lda = 30 });
        Assert.Equal(HttpStatusCode.OK, create.StatusCode);
        // A second create with an existing name must fail; only non-success is asserted, not a
        // particular status code.
        Assert.False((await _client.PostAsJsonAsync("/api/datasets", new { n = "Crud" })).IsSuccessStatusCode);
        // Dataset names are validated: one holding a slash is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync("/api/datasets", new { n = "bad/name" })).StatusCode);

        // The update sends only n and lda; the next assertion sees ldt still at its created 250
        // while lda becomes 7, so omitted fields keep their values.
        var update = await _client.PostAsJsonAsync("/api/datasets/Crud", new { n = "Crud", lda = 7 });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        var dataset = await _client.GetFromJsonAsync<JsonObject>("/api/datasets/Crud");
        Assert.Equal((250, 7), (dataset!["ldt"]!.GetValue<int>(), dataset["lda"]!.GetValue<int>()));

        // The app back end edits the same dataset and lists it.
        var edit = await _client.PutAsJsonAsync("/app/datasets/Crud",
            new { name = "Crud", purgeAge = 0, purgeSize = 0, lateDataTolerance = 500, lateDataAge = 9 });
        Assert.Equal(HttpStatusCode.OK, edit.StatusCode);
        var rows = await _client.GetFromJsonAsync<JsonArray>("/app/datasets");
        // Single both finds the row and proves the listing holds the name only once.
        var row = rows!.Single(r => r!["name"]!.GetValue<string>() == "Crud")!;
        Assert.Equal((500, 9), (row["lateDataTolerance"]!.GetValue<int>(), row["lateDataAge"]!.GetValue<int>()));

        Assert.Equal(HttpStatusCode.OK, (await _client.DeleteAsync("/api/datasets/Crud")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/datasets/Crud")).StatusCode);
        // Deleting an already deleted dataset answers 404 again rather than a success.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.DeleteAsync("/api/datasets/Crud")).StatusCode);
    }

    [Fact]
    public async Task Tags_are_added_searched_updated_and_deleted()
    {
        // The result is not checked here; the tag add below would fail if the dataset were
        // missing.
        await _client.PostAsJsonAsync("/api/datasets", new { n = "TagJob" });
        // Tag names hold slashes, and t names the value type as a .NET type name.
        var add = await _client.PostAsJsonAsync("/api/datasets/TagJob/tags", new object[]
        {
            new { n = "Area1/Pump1/Speed", d = "Pump speed", t = "System.Double" },
            new { n = "Area1/Pump2/Speed", d = "Pump speed", t = "System.Double" },
            new { n = "Area2/Valve/Open", d = "Valve", t = "System.Double" },
        });
        Assert.Equal(HttpStatusCode.OK, add.StatusCode);

        // contains=Pump matches both pump tags and query=Valve the valve; UserTagNames sorts by
        // name so the expected order is fixed.
        Assert.Equal(["Area1/Pump1/Speed", "Area1/Pump2/Speed"], await UserTagNames("contains=Pump"));
        Assert.Equal(["Area2/Valve/Open"], await UserTagNames("query=Valve"));

        // The slashes in the tag name are sent as %2F so the whole name stays one path segment.
        var update = await _client.PostAsJsonAsync("/api/datasets/TagJob/tags/Area2%2FValve%2FOpen",
            new { n = "Area2/Valve/Open", d = "Inlet valve", f = "0.0" });
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // The app back end's batch update uses long field names and sets one description on both
        // pump tags in a single call.
        var batch = await _client.PostAsJsonAsync("/app/datasets/TagJob/tags/batch-update",
            new { tagnames = new[] { "Area1/Pump1/Speed", "Area1/Pump2/Speed" }, fields = new { description = "Feed pump" } });
        Assert.Equal(HttpStatusCode.OK, batch.StatusCode);
        var tags = await UserTags("");
        // Sorted descriptions: two from the batch update, one from the single update above.
        Assert.Equal(["Feed pump", "Feed pump", "Inlet valve"], tags.Select(t => t!["d"]!.GetValue<string>()).OrderBy(d => d));

        // A batch naming a tag that is not there changes nothing.
        var unknown = await _client.PostAsJsonAsync("/app/datasets/TagJob/tags/batch-delete",
            new { tagnames = new[] { "Area1/Pump1/Speed", "NoSuchTag" } });
        // The count of three that follows shows that Pump1, although it exists, was not deleted by
        // the failing batch.
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(3, (await UserTags("")).Count);

        // HttpClient.DeleteAsync takes no body, so the request is built by hand to carry the JSON
        // list of names.
        var delete = new HttpRequestMessage(HttpMethod.Delete, "/api/datasets/TagJob/tags") { Content = JsonContent.Create(new[] { "Area2/Valve/Open" }) };
        Assert.Equal(HttpStatusCode.OK, (await _client.SendAsync(delete)).StatusCode);
        var batchDelete = await _client.PostAsJsonAsync("/app/datasets/TagJob/tags/batch-delete", new { tagnames = new[] { "Area1/Pump1/Speed" } });
        Assert.Equal(HttpStatusCode.OK, batchDelete.StatusCode);
        // The API delete removed the valve and the app batch delete removed Pump1, leaving Pump2
        // alone.
        Assert.Equal(["Area1/Pump2/Speed"], await UserTagNames(""));
    }

    [Fact]
    public async Task The_data_stream_sends_the_latest_value_then_each_new_one_for_matching_tags()
    {
        // Five minutes back, so the follow-up points one minute later are still in the past and
        // after the first ones.
        var t0 = DateTime.UtcNow.AddMinutes(-5);
        await Write("Stream", "Line1/Flow", t0, 1.5);
        await Write("Stream", "Line2/Flow", t0, 9.0);

        using var cts = new CancellationTokenSource(Patience);
        // The + wildcard is sent as %2B, since an unescaped + in a query string is read as a
        // space.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/datasets/Stream/data/stream?pattern=Line1/%2B");
        // ResponseHeadersRead returns as soon as headers arrive; without it SendAsync would wait
        // to buffer a body that never ends.
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cts.Token));

        // The first event carries the latest stored value of the only matching tag, 1.5;
        // Line2/Flow is excluded by the pattern.
        var first = await NextEvent(reader, cts.Token);
        Assert.Equal(("data", "Line1/Flow", 1.5), (first.Event, first.Data["tagname"]!.GetValue<string>(), first.Data["value"]!.GetValue<double>()));

        // Line2 does not match the pattern and never arrives; Line1's next value does.
        await Write("Stream", "Line2/Flow", t0.AddMinutes(1), 10.0);
        await Write("Stream", "Line1/Flow", t0.AddMinutes(1), 2.5);
        // Line2 is written first on purpose: had it been sent, it would be this event instead of
        // Line1's 2.5 and the assertion would fail.
        var next = await NextEvent(reader, cts.Token);
        Assert.Equal(("Line1/Flow", 2.5), (next.Data["tagname"]!.GetValue<string>(), next.Data["value"]!.GetValue<double>()));

        // %23 is #, so the pattern is Line1/#/x; a # that is not the last segment is invalid and
        // gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync("/api/datasets/Stream/data/stream?pattern=Line1/%23/x")).StatusCode);
        // The dataset is checked before any streaming starts, so an unknown one gives a plain 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/datasets/NoSuchDataset/data/stream?pattern=x")).StatusCode);
    }

    [Fact]
    public async Task The_subscribe_hub_pushes_new_values_of_tags_matching_a_wildcard()
    {
        var t0 = DateTime.UtcNow.AddMinutes(-5);
        await Write("Hub", "Site/Tank1/Level", t0, 40.0);

        // Long polling uses plain HTTP requests only, so every hub call goes through the handler
        // taken from the host's server.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Server.BaseAddress, "/api/subscribe"), options =>
            {
                options.HttpMessageHandlerFactory = _ => host.Server.CreateHandler();
                options.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        // The unbounded channel queues pushed messages so the callback never blocks, and the test
        // reads them in order under a timeout.
        var received = System.Threading.Channels.Channel.CreateUnbounded<HubResponse>();
        hub.On<HubResponse>("Data", response => received.Writer.TryWrite(response));
        await hub.StartAsync();
        // Arguments are the dataset and the pattern; Site/# covers every tag below Site.
        await hub.InvokeAsync("SubscribeToData", "Hub", "Site/#");

        using var cts = new CancellationTokenSource(Patience);
        // The first message is the value Tank1 already held before the subscription, 40.0.
        var initial = await received.Reader.ReadAsync(cts.Token);
        Assert.Equal(("Site/Tank1/Level", 40.0), (initial.Tagname, Convert.ToDouble(initial.TVQ.Value)));

        // Tank2 is first created by this write, after subscribing, yet it still reaches the client
        // because Site/# matches it.
        await Write("Hub", "Site/Tank2/Level", t0.AddMinutes(1), 55.0);
        var pushed = await received.Reader.ReadAsync(cts.Token);
        Assert.Equal(("Hub", "Site/Tank2/Level", 55.0), (pushed.Dataset, pushed.Tagname, Convert.ToDouble(pushed.TVQ.Value)));
    }

    [Fact]
    public async Task A_collector_heartbeat_shows_it_running_and_a_stale_one_turns_to_a_warning()
    {
        await _client.PostAsJsonAsync("/api/datasets", new { n = "Collected" });
        // ci, cn, pi and pt appear in /app/collectors as the collector id and name and the plugin
        // id and type, as the lookups below rely on.
        var beat = new { t = DateTime.UtcNow, q = 192, ci = "collector-1", cn = "Line collector", pi = "opcua-1", pt = "OPCUA" };
        Assert.Equal(HttpStatusCode.OK, (await _client.PostAsJsonAsync("/api/datasets/Collected/status", beat)).StatusCode);

        // A fresh heartbeat shows the plugin as running straight away.
        var plugin = await CollectorPlugin("collector-1", "opcua-1");
        Assert.Equal(("Line collector", "Collected", "running"),
            (plugin.Collector["collectorName"]!.GetValue<string>(), plugin.Plugin["dataset"]!.GetValue<string>(), plugin.Plugin["status"]!.GetValue<string>()));

        // A heartbeat older than the disconnect timeout (10 s) is marked stale by the next sweep.
        var stale = beat with { t = DateTime.UtcNow.AddMinutes(-5), pi = "mqtt-1", pt = "MQTT" };
        // Sent under another plugin id, so it forms a second plugin of the same collector and
        // leaves opcua-1's status untouched.
        await _client.PostAsJsonAsync("/api/datasets/Collected/status", stale);
        var deadline = DateTime.UtcNow + Patience;
        string status;
        // The stale mark comes from a background sweep, so the status is polled every 100 ms until
        // it leaves running or Patience runs out; on timeout it is still running and the assertion
        // fails.
        while ((status = (await CollectorPlugin("collector-1", "mqtt-1")).Plugin["status"]!.GetValue<string>()) == "running" && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        Assert.Equal("warning", status);

        // A failure quality (24) reports an error.
        await _client.PostAsJsonAsync("/api/datasets/Collected/status", beat with { q = 24 });
        // No polling here: the error follows the posted quality at once, unlike the stale check.
        Assert.Equal("error", (await CollectorPlugin("collector-1", "opcua-1")).Plugin["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task The_i3x_api_describes_the_server_and_serves_objects_values_and_history()
    {
        // Two points one minute apart, ten minutes back; the later one, 3.75, is the current
        // value.
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        await Write("I3x", "Boiler/Pressure", t0, 3.5);
        await Write("I3x", "Boiler/Pressure", t0.AddMinutes(1), 3.75);

        var info = await _client.GetFromJsonAsync<JsonObject>("/i3x/v1/info");
        Assert.True(info!["success"]!.GetValue<bool>());
        Assert.True(info["result"]!["capabilities"]!["query"]!["history"]!.GetValue<bool>());

        // The dataset name is passed as the namespace; Single proves that exactly one element id
        // ends with the tag name.
        var objects = await _client.GetFromJsonAsync<JsonObject>("/i3x/v1/objects?namespaceUri=I3x");
        var tagId = objects!["result"]!.AsArray()
            .Select(o => o!["elementId"]!.GetValue<string>())
            .Single(id => id.EndsWith("Boiler/Pressure"));

        // Known and unknown ids are mixed: results come back per id in request order, and the
        // unknown one fails alone without failing the whole request.
        var value = await _client.PostAsJsonAsync("/i3x/v1/objects/value", new { elementIds = new[] { tagId, "no-such-element" } });
        var values = (await value.Content.ReadFromJsonAsync<JsonObject>())!["results"]!.AsArray();
        Assert.Equal(3.75, values[0]!["result"]!["value"]!.GetValue<double>());
        Assert.False(values[1]!["success"]!.GetValue<bool>());

        // The start lies one second before t0, so the first point is included whether the start
        // bound is inclusive or exclusive; O is the round-trip ISO format.
        var history = await _client.PostAsJsonAsync("/i3x/v1/objects/history", new
        {
            elementIds = new[] { tagId },
            startTime = t0.AddSeconds(-1).ToString("O"),
            endTime = DateTime.UtcNow.ToString("O"),
        });
        var historyText = await history.Content.ReadAsStringAsync();
        // The body is passed as the failure message, so a failed request shows why.
        Assert.True(history.IsSuccessStatusCode, historyText);
        Assert.Contains("3.5", historyText);
        Assert.Contains("3.75", historyText);

        // A subscription request carrying only a display name is rejected with 400.
        var noClient = await _client.PostAsJsonAsync("/i3x/v1/subscriptions", new { displayName = "no client" });
        Assert.Equal(HttpStatusCode.BadRequest, noClient.StatusCode);
        // Start after end is refused with 400 rather than returning an empty history.
        var backwards = await _client.PostAsJsonAsync("/i3x/v1/objects/history",
            new { elementIds = new[] { tagId }, startTime = DateTime.UtcNow.ToString("O"), endTime = t0.ToString("O") });
        Assert.Equal(HttpStatusCode.BadRequest, backwards.StatusCode);
    }

    [Fact]
    public async Task The_i3x_object_types_are_found_under_the_advertised_namespace()
    {
        var namespaces = await _client.GetFromJsonAsync<JsonObject>("/i3x/v1/namespaces");
        // Single proves that exactly one namespace is advertised; its uri is escaped because it
        // goes into a query string.
        var uri = namespaces!["result"]!.AsArray().Single()!["uri"]!.GetValue<string>();

        var types = await _client.GetFromJsonAsync<JsonObject>($"/i3x/v1/objecttypes?namespaceUri={Uri.EscapeDataString(uri)}");
        Assert.NotEmpty(types!["result"]!.AsArray());
    }

    [Fact]
    public async Task The_app_back_end_reports_the_user_the_instance_and_the_licence()
    {
        // With authentication off the caller is the local user.
        var me = await _client.GetFromJsonAsync<JsonObject>("/app/me");
        Assert.Equal(("local", true), (me!["userId"]!.GetValue<string>(), me["isAdmin"]!.GetValue<bool>()));
        // With authentication off, the auth check answers 204 No Content.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/app/_authcheck")).StatusCode);

        var instance = await _client.GetFromJsonAsync<JsonObject>("/app/instance");
        Assert.Equal("Historian", instance!["component"]!.GetValue<string>());
        // The PUT changes name and description, and the next read shows both kept.
        var renamed = await _client.PutAsJsonAsync("/app/instance", new { name = "Test historian", description = "in a test" });
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        var saved = await _client.GetFromJsonAsync<JsonObject>("/app/instance");
        Assert.Equal(("Test historian", "in a test"), (saved!["name"]!.GetValue<string>(), saved["description"]!.GetValue<string>()));

        // No licence was ever installed: the page says so, with the default tier in its grace period.
        var licence = await _client.GetFromJsonAsync<JsonObject>("/app/license");
        Assert.False(licence!["licensed"]!.GetValue<bool>());
        Assert.True(licence["defaultTier"]!["inGrace"]!.GetValue<bool>());
    }

    [Fact]
    public async Task The_HTTPS_port_serves_the_certificate_the_Historian_made_for_itself()
    {
        // A host of its own with TLS enabled, separate from the class fixture and disposed when
        // the test ends.
        await using var historian = new TlsHistorianHost();
        X509Certificate2? served = null;
        // The callback records whichever certificate the server presents and returns true, so a
        // self-signed one does not fail the request.
        using var client = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => { served = new X509Certificate2(certificate!); return true; } },
        });

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"https://127.0.0.1:{historian.HttpsPort}/api/datasets")).StatusCode);
        // The Historian stores the certificate it generated as a PFX under its root, next to a
        // file holding the PFX password.
        var file = Path.Combine(historian.Root, "Certificates", "selravo-generated.pfx");
        using var made = X509CertificateLoader.LoadPkcs12FromFile(file, File.ReadAllText(file + ".password"));
        // Equal thumbprints show the HTTPS port presents exactly the generated certificate.
        Assert.Equal(made.Thumbprint, served!.Thumbprint);
        // Subject equal to issuer means the certificate is self-signed.
        Assert.Equal(served.Subject, served.Issuer);
    }

    /// <summary>
    /// Writes one point and asserts a is 1, so a rejected point fails at the write rather than at a
    /// later read.
    /// </summary>
    private async Task Write(string dataset, string tag, DateTime t, double v)
    {
        var write = await _client.PostAsJsonAsync($"/api/datasets/{dataset}/data", new Dictionary<string, object[]> { [tag] = [new { t, v, q = 192 }] });
        Assert.Equal(1, (await write.Content.ReadFromJsonAsync<JsonObject>())!["a"]!.GetValue<int>());
    }

    /// <summary>
    /// Returns the User group of TagJob's tags, sorted by n so comparisons are order-independent;
    /// search is appended raw to the query, and an empty string lists all.
    /// </summary>
    private async Task<List<JsonNode?>> UserTags(string search) =>
        [.. (await _client.GetFromJsonAsync<JsonObject>($"/api/datasets/TagJob/tags?{search}"))!["User"]!.AsArray().OrderBy(t => t!["n"]!.GetValue<string>())];

    private async Task<List<string>> UserTagNames(string search) =>
        [.. (await UserTags(search)).Select(t => t!["n"]!.GetValue<string>())];

    /// <summary>
    /// Both lookups use Single, so a missing or repeated collector or plugin id throws instead of
    /// returning a wrong row.
    /// </summary>
    private async Task<(JsonNode Collector, JsonNode Plugin)> CollectorPlugin(string collectorId, string pluginId)
    {
        var collectors = await _client.GetFromJsonAsync<JsonArray>("/app/collectors");
        var collector = collectors!.Single(c => c!["collectorId"]!.GetValue<string>() == collectorId)!;
        return (collector, collector["plugins"]!.AsArray().Single(p => p!["pluginId"]!.GetValue<string>() == pluginId)!);
    }

    /// <summary>
    /// Reads server-sent event lines, remembering the last event name and returning on the first
    /// data line. Blank separators and other lines are skipped, and a data line with no event line
    /// before it gives a null name. The end of the stream throws EndOfStreamException.
    /// </summary>
    private static async Task<(string Event, JsonObject Data)> NextEvent(StreamReader reader, CancellationToken ct)
    {
        string? name = null;
        while (await reader.ReadLineAsync(ct) is { } line)
        {
            if (line.StartsWith("event: "))
                name = line["event: ".Length..];
            else if (line.StartsWith("data: "))
                return (name!, JsonNode.Parse(line["data: ".Length..])!.AsObject());
        }
        throw new EndOfStreamException();
    }
}
