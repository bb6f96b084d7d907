/*
 * Follows three egress targets, SQL Server, Azure Event Hubs and Snowflake Snowpipe Streaming,
 * from a decoded batch up to what their writers hand onward, without their real servers. Every
 * test feeds its writer a batch built by Batch from the shared "pump" subscription and Rows. The
 * SQL writer gets a CapturingExecutor, and the captured rows are run through
 * SqlServerEgressDialect to check the staged SQL and parameters. Event Hubs gets a DispatchProxy
 * over its internal producer interface. Snowflake's REST client gets an HttpClient from
 * SnowpipeStandIn, a loopback HTTPS listener that records each call and answers with hostnames,
 * tokens and continuation tokens. Internal builds the internal writer types and reads their
 * properties by reflection.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Bridge.Abstractions;
using Selravo.Bridge.Microsoft.EventHubs;
using Selravo.Bridge.Microsoft.SqlServer;
using Selravo.Bridge.Snowflake.SnowpipeStreaming;
using Selravo.Bridge.Sql.Core;

namespace Selravo.Bridge.Tests;

/// <summary>
/// The targets that cannot run here (SQL Server, Azure Event Hubs) are followed through their own
/// writer up to what they hand their server or producer; Snowflake's client runs its Snowpipe
/// Streaming calls against a loopback listener of the test's own.
/// </summary>
public sealed class TargetBuildTests
{
    /// <summary>
    /// The one subscription shared by every test: its Name "pump" fills [subscription.name]
    /// templates and becomes the Snowflake channel name.
    /// </summary>
    private static readonly EgressSubscription Subscription = new("main", "plant", SubscriptionMode.Instance, "", Rows.Instance, "", true, false)
    {
        Name = "pump",
    };

    /// <summary>
    /// The batch carries both the rows decoded against the subscription and the raw row set they
    /// came from.
    /// </summary>
    private static EgressBatch Batch(ValueRowSetDto rows) => new(Subscription, EgressRowSetDecoder.Decode(rows, Subscription), rows);

    [Fact]
    public async Task SQL_Server_runs_the_operator_SQL_over_a_declared_table_of_parameters()
    {
        // The executor records each SQL statement and its rows instead of reaching a server.
        var executor = new CapturingExecutor();
        // The 15-second command timeout matches the timeout passed to StageBatchAsync below.
        var writer = new SqlEgressWriter(new SqlEgressConnection("Server=sql;Database=plant", TimeSpan.FromSeconds(15)),
            new Dictionary<string, SqlEgressSubscriptionOptions>
            {
                ["pump"] = new()
                {
                    Branch = "main", Domain = "plant", Mode = SubscriptionMode.Instance, InstanceUri = Rows.Instance,
                    Sql = "INSERT INTO readings SELECT InstanceUri, Temperature FROM {{source}}",
                    SourceColumns = new Dictionary<string, string> { ["Temperature"] = Rows.Temperature },
                },
            }, executor, NullLogger.Instance);

        await writer.OnRowSetAsync(Batch(Rows.Of((21.5, "running"), (22.0, "stopped"))), CancellationToken.None);

        // One row set gives exactly one executor call, with the operator's SQL still holding the
        // {{source}} token.
        var (sql, rows) = Assert.Single(executor.Calls);
        // Four fixed columns come first, then the declared source column Temperature.
        var columns = SqlEgressExecutor.BuildColumns(rows);
        Assert.Equal(["InstanceUri", "Watermark", "Anchor", "EmitTime", "Temperature"], columns.Select(c => c.Name));
        // A small batch needs no connection: a table variable filled from one parameter per cell.
        var staged = await new SqlServerEgressDialect().StageBatchAsync(null!, null, columns, rows, 15, CancellationToken.None);
        // The staged source is a table variable, so the SQL's source token is replaced by its
        // name.
        Assert.Equal("@__egress", staged.SourceIdentifier);
        // Parameters are named @v{row}_{column}; two rows of five columns give @v0_0 through
        // @v1_4.
        Assert.Equal(
            "DECLARE @__egress TABLE ([InstanceUri] nvarchar(450), [Watermark] datetime2, [Anchor] datetime2, [EmitTime] datetime2, [Temperature] float);\n"
            + "INSERT INTO @__egress ([InstanceUri], [Watermark], [Anchor], [EmitTime], [Temperature]) VALUES "
            + "(@v0_0, @v0_1, @v0_2, @v0_3, @v0_4), (@v1_0, @v1_1, @v1_2, @v1_3, @v1_4);", staged.Prelude);
        Assert.Equal("INSERT INTO readings SELECT InstanceUri, Temperature FROM @__egress", sql.Replace(SqlEgressExecutor.SourceToken, staged.SourceIdentifier));

        using var command = new SqlCommand();
        staged.BindParameters!(command);
        // Two rows times five columns gives ten parameters.
        Assert.Equal(10, command.Parameters.Count);
        // The instance URI is bound as nvarchar(450), the same type as its column in the DECLARE.
        Assert.Equal((SqlDbType.NVarChar, 450, (object)Rows.Instance), (command.Parameters["@v0_0"].SqlDbType, command.Parameters["@v0_0"].Size, command.Parameters["@v0_0"].Value));
        // @v1_1 is the second row's Watermark, one second after Rows.Time.
        Assert.Equal(Rows.Time.AddSeconds(1), command.Parameters["@v1_1"].Value);
        // The second row's Anchor is empty and is bound as DBNull.
        Assert.Equal(DBNull.Value, command.Parameters["@v1_2"].Value);
        // @v1_4 is the second row's Temperature, bound as float with value 22.0.
        Assert.Equal((SqlDbType.Float, (object)22.0), (command.Parameters["@v1_4"].SqlDbType, command.Parameters["@v1_4"].Value));
    }

    [Fact]
    public async Task Event_Hubs_hands_one_event_per_row_to_the_producer_with_hub_and_partition_key()
    {
        // The proxy implements the writer's internal producer interface, so it is typed only as
        // object here.
        var producer = Producer.Create();
        var options = new EventHubsEgressOptions
        {
            ConnectionString = "Endpoint=sb://plant.servicebus.windows.net/;SharedAccessKeyName=send;SharedAccessKey=c2VjcmV0",
            DefaultEventHubName = "telemetry",
            Subscriptions = new Dictionary<string, EventHubsEgressSubscriptionOptions>
            {
                ["pump"] = new() { Branch = "main", Domain = "plant", Mode = SubscriptionMode.Instance, InstanceUri = Rows.Instance, EventHubName = "hub-[subscription.name]" },
            },
        };
        // The writer is internal and is built by reflection from options, producer and logger, in
        // that order.
        var writer = Internal.Create<IEgressTarget>(typeof(EventHubsEgressOptions).Assembly, "Selravo.Bridge.Microsoft.EventHubs.EventHubsEgressWriter",
            options, producer, NullLogger.Instance);

        await writer.OnRowSetAsync(Batch(Rows.Of((21.5, "running"), (22.0, "stopped"))), CancellationToken.None);

        // The whole batch goes out in a single SendAsync call, with one event per row.
        var sent = Assert.Single(((Producer)producer).Sends);
        Assert.Equal(2, sent.Count);
        // "hub-[subscription.name]" resolves to "hub-pump", and every event is partitioned by the
        // instance URI.
        Assert.All(sent, e => Assert.Equal(("hub-pump", (string?)Rows.Instance), (Internal.Get<string>(e, "EventHubName"), Internal.Get<string?>(e, "PartitionKey"))));
        var first = JsonDocument.Parse(Internal.Get<byte[]>(sent[0], "Payload")).RootElement;
        Assert.Equal(Rows.Instance, first.GetProperty("instanceUri").GetString());
        Assert.Contains("21.5", first.GetRawText());
        // SendAsync's first argument carries the configured connection string to the producer.
        Assert.Contains("Endpoint=sb://plant.servicebus.windows.net/", Internal.Get<string>(((Producer)producer).Connections.Single(), "ConnectionString"));
    }

    [Fact]
    public async Task Snowflake_opens_a_channel_and_appends_rows_with_key_pair_JWT_and_scoped_token()
    {
        // The same RSA key signs the JWT inside the client and verifies it in this test.
        using var key = RSA.Create(2048);
        await using var snowflake = await SnowpipeStandIn.StartAsync();
        var options = new SnowpipeEgressOptions
        {
            AccountIdentifier = "myorg.acct",
            User = "bridge",
            PrivateKeyPem = key.ExportPkcs8PrivateKeyPem(),
            Database = "PLANT",
            Schema = "PUBLIC",
            Pipe = "READINGS",
            Subscriptions = new Dictionary<string, SnowpipeEgressSubscriptionOptions>
            {
                ["pump"] = new() { Branch = "main", Domain = "plant", Mode = SubscriptionMode.Instance, InstanceUri = Rows.Instance },
            },
        };
        var asm = typeof(SnowpipeEgressOptions).Assembly;
        await using var client = (IAsyncDisposable)Activator.CreateInstance(asm.GetType("Selravo.Bridge.Snowflake.SnowpipeStreaming.SnowpipeRestClient")!,
            (ILogger)NullLogger.Instance, snowflake.Client)!;
        var writer = Internal.Create<IEgressTarget>(asm, "Selravo.Bridge.Snowflake.SnowpipeStreaming.SnowpipeEgressWriter", options, client, NullLogger.Instance);

        await writer.OnRowSetAsync(Batch(Rows.Of((21.5, "running"), (22.0, "stopped"))), CancellationToken.None);
        await writer.OnRowSetAsync(Batch(Rows.Of((23.0, "running"))), CancellationToken.None);

        // Discovery and the token exchange happen once, and the channel opens once for both
        // batches. The PUT answers c0, the first append sends c0 and gets c1 back, and the second
        // append sends c1.
        Assert.Equal([
            "GET myorg.acct.snowflakecomputing.com/v2/streaming/hostname",
            "POST myorg.acct.snowflakecomputing.com/oauth/token",
            "PUT ingest.snowflake.test/v2/streaming/databases/PLANT/schemas/PUBLIC/pipes/READINGS/channels/pump",
            "POST ingest.snowflake.test/v2/streaming/data/databases/PLANT/schemas/PUBLIC/pipes/READINGS/channels/pump/rows?continuationToken=c0",
            "POST ingest.snowflake.test/v2/streaming/data/databases/PLANT/schemas/PUBLIC/pipes/READINGS/channels/pump/rows?continuationToken=c1",
        ], snowflake.Calls.Select(c => c.Call));

        // The hostname call carries the key-pair JWT; the claims name the account, the user and the key.
        var discovery = snowflake.Calls[0];
        Assert.Equal("KEYPAIR_JWT", discovery.TokenType);
        // A JWT has three base64url parts: header, claims and signature.
        var parts = discovery.Bearer.Split('.');
        // RS256 is an RSA PKCS#1 v1.5 signature over the SHA-256 hash of "header.claims".
        Assert.True(key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var claims = JsonDocument.Parse(Base64Url(parts[1])).RootElement;
        // The subject upper-cases the account and user and turns the dot into a dash: "myorg.acct"
        // and "bridge" give "MYORG-ACCT.BRIDGE".
        Assert.Equal("MYORG-ACCT.BRIDGE", claims.GetProperty("sub").GetString());
        // The issuer appends "SHA256:" and the base64 SHA-256 of the public key's
        // SubjectPublicKeyInfo.
        Assert.Equal("MYORG-ACCT.BRIDGE.SHA256:" + Convert.ToBase64String(SHA256.HashData(key.ExportSubjectPublicKeyInfo())), claims.GetProperty("iss").GetString());
        // The token lives 3000 seconds, that is 50 minutes, from its issue time.
        Assert.Equal(3000, claims.GetProperty("exp").GetInt64() - claims.GetProperty("iat").GetInt64());
        Assert.Equal("RS256", JsonDocument.Parse(Base64Url(parts[0])).RootElement.GetProperty("alg").GetString());

        // The token exchange asks for the ingest host's scope; the channel calls carry that token.
        Assert.Contains("scope=ingest.snowflake.test", snowflake.Calls[1].Body);
        // The channel open and both appends carry the scoped token as an OAUTH token.
        Assert.All(snowflake.Calls.Skip(2), c => Assert.Equal(("OAUTH", "scoped-token"), (c.TokenType, c.Bearer)));
        // The append body is newline-delimited JSON with one line per row, so the first batch
        // gives two lines.
        var lines = snowflake.Calls[3].Body.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        Assert.Equal(Rows.Instance, JsonDocument.Parse(lines[0]).RootElement.GetProperty("instanceUri").GetString());
        Assert.Contains("stopped", lines[1]);
    }

    /// <summary>
    /// Turns base64url into standard base64 and restores the padding that base64url drops.
    /// </summary>
    private static byte[] Base64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: a length of 10 gets (4 − 2) % 4 = 2 '=' and a length of 12
        // gets none.
        return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
    }

    /// <summary>
    /// Stands in for the SQL executor so the test can stage and bind the captured rows itself.
    /// </summary>
    private sealed class CapturingExecutor : ISqlEgressExecutor
    {
        public List<(string Sql, IReadOnlyList<IReadOnlyList<SqlParam>> Rows)> Calls { get; } = [];

        public Task ExecuteBatchAsync(string connectionString, TimeSpan commandTimeout, string sql,
            IReadOnlyList<IReadOnlyList<SqlParam>> rows, CancellationToken cancellationToken)
        {
            Calls.Add((sql, rows));
            return Task.CompletedTask;
        }
    }

    /// <summary>Records what the Event Hubs writer hands its (internal) producer interface.</summary>
    public class Producer : DispatchProxy
    {
        /// <summary>
        /// The first argument of each SendAsync call, which carries the connection settings.
        /// </summary>
        public List<object> Connections { get; } = [];
        /// <summary>
        /// The events of each SendAsync call, one list per call.
        /// </summary>
        public List<List<object>> Sends { get; } = [];

        /// <summary>
        /// The interface type is found by name because it is internal to the Event Hubs assembly.
        /// </summary>
        public static object Create() => DispatchProxy.Create(
            typeof(EventHubsEgressOptions).Assembly.GetType("Selravo.Bridge.Microsoft.EventHubs.IEventHubsProducer")!, typeof(Producer));

        /// <summary>
        /// SendAsync calls are recorded and complete at once; every other method returns a
        /// completed ValueTask.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            if (targetMethod!.Name == "SendAsync")
            {
                Connections.Add(args![0]!);
                Sends.Add(((IEnumerable)args[1]!).Cast<object>().ToList());
                return Task.CompletedTask;
            }
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>Reaches a plug-in's internal writer the way its instance builds it.</summary>
internal static class Internal
{
    /// <summary>
    /// throwOnError makes a wrong type name fail here, and Activator picks the constructor that
    /// matches the given arguments.
    /// </summary>
    public static T Create<T>(Assembly assembly, string typeName, params object[] args) =>
        (T)Activator.CreateInstance(assembly.GetType(typeName, throwOnError: true)!, args)!;

    /// <summary>
    /// Reads a public property by name from an object whose type is not visible to the tests.
    /// </summary>
    public static T Get<T>(object value, string property) => (T)value.GetType().GetProperty(property)!.GetValue(value)!;
}

/// <summary>
/// The Snowpipe Streaming REST calls the client makes, answered on a loopback TLS listener; the
/// client's HttpClient connects every host name to it.
/// </summary>
internal sealed class SnowpipeStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    /// <summary>
    /// The request handler adds to this queue, so its order is the order requests arrived.
    /// </summary>
    public ConcurrentQueue<(string Call, string TokenType, string Bearer, string Body)> Queue { get; } = new();
    /// <summary>
    /// A snapshot of the calls in arrival order, so tests can index them.
    /// </summary>
    public IReadOnlyList<(string Call, string TokenType, string Bearer, string Body)> Calls => [.. Queue];
    public HttpClient Client { get; }

    private SnowpipeStandIn(WebApplication app, int port)
    {
        _app = app;
        // ConnectCallback ignores the requested host and dials the listener's port, but the Host
        // header keeps the original name, which is what the recorded calls show. Every certificate
        // is accepted, so the self-signed one passes for any host.
        Client = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, port, ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        });
    }

    public static async Task<SnowpipeStandIn> StartAsync()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=snowflake.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day before now to a day after, so clock drift cannot
        // fail the handshake.
        using var generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var certificate = X509CertificateLoader.LoadPkcs12(generated.Export(X509ContentType.Pkcs12), null);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // The slim builder leaves out Kestrel's HTTPS setup, which UseHttps needs.
        builder.WebHost.UseKestrelHttpsConfiguration();
        // Port 0 lets the operating system choose a free port, which is read back after the start.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
        var app = builder.Build();
        // The handler reaches the instance through this variable, set only after the start; no
        // request can come earlier, because the HttpClient exists only once the instance does.
        SnowpipeStandIn? standIn = null;
        app.Run(async context =>
        {
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            var authorization = context.Request.Headers.Authorization.ToString();
            // Each call is recorded as "METHOD host+path+query", with the token-type header, the
            // bearer token without its "Bearer " prefix, and the body.
            standIn!.Queue.Enqueue(($"{context.Request.Method} {context.Request.Host.Host}{context.Request.Path}{context.Request.QueryString}",
                context.Request.Headers["X-Snowflake-Authorization-Token-Type"].ToString(),
                authorization.StartsWith("Bearer ") ? authorization[7..] : authorization, body));
            // Hostname discovery answers the ingest host, the token exchange a plain token, the
            // channel PUT the first continuation token, and each append the next one.
            var path = context.Request.Path.Value!;
            if (path == "/v2/streaming/hostname")
                await context.Response.WriteAsync("ingest.snowflake.test");
            else if (path == "/oauth/token")
                await context.Response.WriteAsync("scoped-token");
            else if (context.Request.Method == "PUT")
                await context.Response.WriteAsJsonAsync(new Dictionary<string, string> { ["next_continuation_token"] = "c0" });
            else
            {
                // The number after "c" is raised by one, so "c0" becomes "c1".
                var next = "c" + (int.Parse(context.Request.Query["continuationToken"].ToString()[1..]) + 1);
                await context.Response.WriteAsJsonAsync(new Dictionary<string, string> { ["next_continuation_token"] = next });
            }
        });
        await app.StartAsync();
        // The port the operating system chose, taken from the first bound address.
        var port = new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        standIn = new SnowpipeStandIn(app, port);
        return standIn;
    }

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the listener is stopped.
        Client.Dispose();
        await _app.DisposeAsync();
    }
}
