/*
 * Runs the Bridge's HTTP API and egress end to end against the shared BridgeHost fixture. Each
 * test creates plug-in instances through the host, hands rows to an instance with EgressAsync, and
 * then watches the destination until the rows appear. The destination is a scratch PostgreSQL or
 * MariaDB database, or a throwaway local HTTP server. Arrival is asynchronous, so every check of a
 * destination goes through Loopback.UntilAsync. Its lambda returns null while the expected state
 * is not there yet, and a non-null value once it is. Each test creates its own instances on the
 * shared host.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Selravo.Bridge.Tests;

/// <summary>
/// The Bridge's jobs through its own Program: the plug-in catalogue and connection test, the
/// instance CRUD, and rows that an instance's subscription hands to its pump landing in PostgreSQL,
/// MariaDB and an HTTP endpoint.
/// </summary>
public sealed class BridgeJobTests(BridgeHost bridge) : IClassFixture<BridgeHost>
{
    /// <summary>
    /// xUnit creates one BridgeHost for the whole class and injects it here, so the host and its
    /// Plugins/ folder are shared by every test below.
    /// </summary>
    private readonly BridgeHost _bridge = bridge;

    [Fact]
    public async Task Catalogue_connection_test_and_instance_crud()
    {
        using var client = _bridge.CreateClient();
        // The schema argument is a no-op statement because this test only needs a reachable
        // database to test against and to point an instance at.
        await using var database = await PostgresDatabase.CreateAsync("SELECT 1");

        // Every Bridge plug-in is loaded from Plugins/ and offers its settings schema.
        var catalogue = await client.GetFromJsonAsync<JsonElement>("/app/plugins");
        // Collects the typeName of every catalogue entry. Superset only requires the listed types
        // to be among them, so further plug-ins do not fail the test.
        var types = catalogue.EnumerateArray().Select(p => p.GetProperty("typeName").GetString()).ToHashSet();
        Assert.Superset(new HashSet<string?> { "PGDG.PostgreSql", "Oracle.MySql", "Microsoft.SqlServer", "IETF.Http",
            "Apache.Kafka", "Microsoft.EventHubs", "MQTT", "Eclipse.SparkplugB", "Snowflake.SnowpipeStreaming" }, types);
        // The schema text is only checked for mentioning ConnectionString, in any case, not for
        // its exact shape.
        var schema = await client.GetStringAsync("/app/plugins/PGDG.PostgreSql/schema");
        Assert.Contains("ConnectionString", schema, StringComparison.OrdinalIgnoreCase);

        // The connection test reaches the real server, and tells a wrong password apart.
        var good = await client.PostAsJsonAsync("/app/plugins/PGDG.PostgreSql/test",
            new { Settings = new { database.ConnectionString } });
        var goodBody = await good.Content.ReadAsStringAsync();
        // The body is passed as the assertion message, so a failing connection test shows the
        // server's own answer.
        Assert.True(good.IsSuccessStatusCode, goodBody);
        Assert.Contains("\"success\":true", goodBody);
        var bad = await client.PostAsJsonAsync("/app/plugins/PGDG.PostgreSql/test",
            new { Settings = new { ConnectionString = database.ConnectionString.Replace("Password=selravo", "Password=wrong") } });
        // Only the body is checked: the wrong password must come back as success false, whatever
        // the status code.
        Assert.Contains("\"success\":false", await bad.Content.ReadAsStringAsync());

        // Create (disabled), read, its settings and schema, enable, delete.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PostAsJsonAsync("/app/instances", new { Name = " ", Type = "PGDG.PostgreSql" })).StatusCode);
        // The instance is created disabled and without subscriptions, so no pump runs while its
        // read endpoints are checked.
        var id = await _bridge.CreateInstanceAsync("PGDG.PostgreSql", new { database.ConnectionString }, enable: false);
        var instance = await client.GetFromJsonAsync<JsonElement>($"/app/instances/{id}");
        Assert.Equal("PGDG.PostgreSql", instance.GetProperty("type").GetString());
        Assert.Contains(id, await client.GetStringAsync("/app/instances"));
        Assert.Contains("ConnectionString", await client.GetStringAsync($"/app/instances/{id}/settings/schema"), StringComparison.OrdinalIgnoreCase);
        Assert.True((await client.GetAsync($"/app/instances/{id}/settings")).IsSuccessStatusCode);
        Assert.True((await client.PatchAsJsonAsync($"/app/instances/{id}/enabled", new { Enabled = true })).IsSuccessStatusCode);
        Assert.True((await client.DeleteAsync($"/app/instances/{id}")).IsSuccessStatusCode);
        // A successful DELETE is not taken to mean the instance is already gone. The lambda yields
        // an empty string once GET returns 404 and null before that.
        await Loopback.UntilAsync(async () => (await client.GetAsync($"/app/instances/{id}")).StatusCode == HttpStatusCode.NotFound ? "" : null,
            "the deleted instance to be gone");
    }

    [Fact]
    public async Task Rows_land_in_a_PostgreSQL_table()
    {
        // The table's column order matches the SELECT list in the subscription's Sql, because that
        // INSERT names no target columns.
        await using var database = await PostgresDatabase.CreateAsync(
            "CREATE TABLE readings (uri text, watermark timestamptz, temperature double precision, state text)");
        // The Sql selects from the {{source}} placeholder rather than a table. Its source columns
        // are double-quoted because PostgreSQL folds unquoted identifiers to lower case.
        // SourceColumns maps Temperature and State to the row set's Rows.Temperature and
        // Rows.State columns.
        var id = await _bridge.CreateInstanceAsync("PGDG.PostgreSql", new
        {
            database.ConnectionString,
            Subscriptions = new Dictionary<string, object>
            {
                ["pump"] = Rows.Subscription(new
                {
                    Sql = "INSERT INTO readings SELECT \"InstanceUri\", \"Watermark\", \"Temperature\", \"State\" FROM {{source}}",
                    SourceColumns = new Dictionary<string, string> { ["Temperature"] = Rows.Temperature, ["State"] = Rows.State },
                }),
            },
        });

        // The assertions below expect Rows.Of to give the second row a watermark one second after
        // Rows.Time.
        await _bridge.EgressAsync(id, Rows.Of((21.5, "running"), (22.0, "stopped")));

        var rows = await Loopback.UntilAsync(async () =>
        {
            // ORDER BY watermark fixes the order, so rows[0] is the 21.5 reading.
            var found = await database.QueryAsync("SELECT uri, watermark, temperature, state FROM readings ORDER BY watermark");
            // Waiting for exactly two rows means a partial insert keeps the poll going instead of
            // failing the assertions.
            return found.Count == 2 ? found : null;
        }, "rows in PostgreSQL");
        // Each value read back goes through Normalise, so timestamps compare as UTC while uri,
        // temperature and state pass unchanged.
        Assert.Equal([Rows.Instance, Rows.Time, 21.5, "running"], rows[0].Select(Normalise));
        Assert.Equal([Rows.Instance, Rows.Time.AddSeconds(1), 22.0, "stopped"], rows[1].Select(Normalise));
    }

    [Fact]
    public async Task Rows_land_in_a_MariaDB_table()
    {
        // datetime(6) keeps fractional seconds to microseconds, so the stored watermarks can
        // round-trip.
        await using var database = await MariaDbDatabase.CreateAsync(
            "CREATE TABLE readings (uri varchar(200), watermark datetime(6), temperature double, state varchar(50))");
        // This is the same subscription as the PostgreSQL test, but the source column names go
        // unquoted and the plug-in type is Oracle.MySql.
        var id = await _bridge.CreateInstanceAsync("Oracle.MySql", new
        {
            database.ConnectionString,
            Subscriptions = new Dictionary<string, object>
            {
                ["pump"] = Rows.Subscription(new
                {
                    Sql = "INSERT INTO readings SELECT InstanceUri, Watermark, Temperature, State FROM {{source}}",
                    SourceColumns = new Dictionary<string, string> { ["Temperature"] = Rows.Temperature, ["State"] = Rows.State },
                }),
            },
        });

        await _bridge.EgressAsync(id, Rows.Of((21.5, "running"), (22.0, "stopped")));

        var rows = await Loopback.UntilAsync(async () =>
        {
            var found = await database.QueryAsync("SELECT uri, watermark, temperature, state FROM readings ORDER BY watermark");
            return found.Count == 2 ? found : null;
        }, "rows in MariaDB");
        Assert.Equal([Rows.Instance, Rows.Time, 21.5, "running"], rows[0].Select(Normalise));
        Assert.Equal([Rows.Instance, Rows.Time.AddSeconds(1), 22.0, "stopped"], rows[1].Select(Normalise));
    }

    [Fact]
    public async Task Rows_are_posted_as_JSON_to_an_HTTP_endpoint()
    {
        // Filled on the server's request threads and read on the test's, hence a concurrent queue.
        // Each entry holds one POST's path, content type (empty when absent) and body.
        var received = new ConcurrentQueue<(string Path, string ContentType, string Body)>();
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port. After StartAsync, endpoint.Urls reports the bound
        // address, which becomes the instance's BaseUrl.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var endpoint = builder.Build();
        // The catch-all route accepts a POST to any path, so a wrong Path setting fails the path
        // assertion rather than returning 404.
        endpoint.MapPost("/{**path}", async (HttpRequest request) =>
        {
            using var reader = new StreamReader(request.Body);
            received.Enqueue((request.Path, request.ContentType ?? "", await reader.ReadToEndAsync()));
            return Results.Ok();
        });
        await endpoint.StartAsync();

        var id = await _bridge.CreateInstanceAsync("IETF.Http", new
        {
            BaseUrl = endpoint.Urls.First(),
            Subscriptions = new Dictionary<string, object> { ["pump"] = Rows.Subscription(new { Path = "/ingest/pumps" }) },
        });
        await _bridge.EgressAsync(id, Rows.Of((21.5, "running"), (22.0, "stopped")));

        // Waits for the first POST only. TryPeek leaves it queued, and a reference Tuple is built
        // so the lambda can return null.
        var (path, contentType, body) = await Loopback.UntilAsync(
            () => Task.FromResult(received.TryPeek(out var r) ? Tuple.Create(r.Path, r.ContentType, r.Body) : null), "an HTTP post");
        await endpoint.StopAsync();
        Assert.Equal("/ingest/pumps", path);
        Assert.StartsWith("application/json", contentType);
        // The body must be one JSON array with an element per row, in Rows.Of order, with
        // camel-case property names such as instanceUri.
        var rows = JsonDocument.Parse(body).RootElement;
        Assert.Equal(2, rows.GetArrayLength());
        Assert.Equal(Rows.Instance, rows[0].GetProperty("instanceUri").GetString());
        Assert.Contains("21.5", rows[0].GetRawText());
        Assert.Contains("stopped", rows[1].GetRawText());
    }

    [Fact]
    public async Task Settings_that_are_not_a_JSON_object_are_a_bad_request()
    {
        using var client = _bridge.CreateClient();
        // new[] { 1 } serialises to the JSON array [1], so Settings is valid JSON but not an
        // object, and creation must refuse it.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PostAsJsonAsync("/app/instances", new { Name = "pg", Type = "PGDG.PostgreSql", Settings = new[] { 1 } })).StatusCode);

        // Only Host is given and the instance stays disabled, so no connection is attempted; it
        // exists only to be updated.
        var id = await _bridge.CreateInstanceAsync("PGDG.PostgreSql", new { ConnectionString = "Host=127.0.0.1" }, enable: false);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PutAsJsonAsync($"/app/instances/{id}", new { Name = "pg", Settings = new[] { 1 } })).StatusCode);
        // The settings endpoint takes the raw body as the settings, so a bare [1] is sent.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await client.PutAsync($"/app/instances/{id}/settings", new StringContent("[1]", System.Text.Encoding.UTF8, "application/json"))).StatusCode);
        Assert.True((await client.DeleteAsync($"/app/instances/{id}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task An_HTTP_instance_still_posts_after_its_plug_in_is_reloaded()
    {
        var received = new ConcurrentQueue<string>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        await using var endpoint = builder.Build();
        endpoint.MapPost("/{**path}", (HttpRequest request) => { received.Enqueue(request.Path); return Results.Ok(); });
        await endpoint.StartAsync();
        using var client = _bridge.CreateClient();
        var id = await _bridge.CreateInstanceAsync("IETF.Http", new
        {
            BaseUrl = endpoint.Urls.First(),
            Subscriptions = new Dictionary<string, object> { ["pump"] = Rows.Subscription(new { Path = "/ingest/pumps" }) },
        });
        await _bridge.EgressAsync(id, Rows.Of((21.5, "running")));
        // One post before the reload sets the baseline: received then holds a single path.
        await Loopback.UntilAsync(() => Task.FromResult(received.IsEmpty ? null : ""), "an HTTP post");
        // The bindingVersion read after that post is the value the reload must raise.
        var version = (await client.GetFromJsonAsync<JsonElement>($"/app/instances/{id}")).GetProperty("bindingVersion").GetInt64();

        // A plug-in file written in Plugins/ reloads the plug-in, and its instance is redeployed on the new binding.
        File.SetLastWriteTimeUtc(Path.Combine(BridgeHost.PluginsPath, "Selravo.Bridge.IETF.Http", "Selravo.Bridge.IETF.Http.dll"), DateTime.UtcNow);
        // Polls until bindingVersion grows past the value read before the touch.
        await Loopback.UntilAsync(async () => (await client.GetFromJsonAsync<JsonElement>($"/app/instances/{id}"))
            .GetProperty("bindingVersion").GetInt64() > version ? "" : null, "the instance to be redeployed");

        // The redeployed instance's rows are posted through its new target.
        await Loopback.UntilAsync(async () =>
        {
            // Each poll sends a fresh row and gives it 200 ms, so sending keeps going until a post
            // beyond the pre-reload one arrives. That earlier post is why the check is Count > 1.
            await _bridge.EgressAsync(id, Rows.Of((22.0, "stopped")));
            await Task.Delay(200);
            return received.Count > 1 ? "" : null;
        }, "an HTTP post after the reload");
    }

    /// <summary>
    /// DateTime values read from either database are converted to universal time and marked Utc
    /// before comparison with Rows.Time; every other value is returned as is.
    /// </summary>
    private static object Normalise(object value) => value switch
    {
        DateTime time => DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc),
        _ => value,
    };
}
