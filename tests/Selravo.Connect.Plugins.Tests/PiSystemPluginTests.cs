using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Aveva.PiSystem;
using Selravo.Stubs.Connect;
using static Selravo.Connect.Plugins.Tests.ConnectHost;

namespace Selravo.Connect.Plugins.Tests;

public sealed class PiSystemPluginTests
{
    private const string Temp1 = @"\\PISRV\Plant.Temp1";
    /// <summary>
    /// The start of the hour one hour ago, so the five recorded minutes lie in the past and inside
    /// the three-hour lookback: at 14:37 UTC, 13:37 truncates to 13:00 and the values run from
    /// 13:00 to 13:04.
    /// </summary>
    private static readonly DateTime T0 = DateTime.UtcNow.AddHours(-1).Date.AddHours(DateTime.UtcNow.AddHours(-1).Hour);

    /// <summary>
    /// Writes seven fractional digits and a literal Z with no time-zone conversion, so callers must
    /// pass UTC times.
    /// </summary>
    private static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Of the three points, only the two Plant ones match the topic's name filter. Only Plant.Temp1
    /// has recorded values: good, questionable, substituted, bad, and a named state object in place
    /// of a number.
    /// </summary>
    private static PiWebApiData Data() => new()
    {
        ProductVersion = "1.19.1.23",
        Username = "reader",
        Password = "s3cret",
        DataServers = { new PiDataServerData("F1DSsrv", "PISRV") },
        Points =
        {
            new PiPointData("F1DPt1", "Plant.Temp1", Temp1, "Reactor temperature", "degC"),
            new PiPointData("F1DPt2", "Plant.Temp2", @"\\PISRV\Plant.Temp2", "Jacket temperature", "degC"),
            new PiPointData("F1DPfl", "Other.Flow", @"\\PISRV\Other.Flow", "Feed flow", "m3/h"),
        },
        Recorded =
        {
            ["F1DPt1"] = new()
            {
                new PiValueData(Iso(T0), 71.5),
                new PiValueData(Iso(T0.AddMinutes(1)), 72.0, Questionable: true),
                new PiValueData(Iso(T0.AddMinutes(2)), 72.5, Substituted: true),
                new PiValueData(Iso(T0.AddMinutes(3)), 99.0, Good: false),
                new PiValueData(Iso(T0.AddMinutes(4)), new { Name = "Shutdown", IsSystem = true }, Good: true),
            },
        },
    };

    /// <summary>
    /// The three-hour lookback reaches back past T0; the password parameter lets the test also
    /// deploy with a wrong one.
    /// </summary>
    private static object Settings(PiWebApiStandIn server, string password = "s3cret") => new
    {
        BaseUrl = server.BaseAddress.ToString(),
        AuthMode = "Basic",
        Username = "reader",
        Password = password,
        DefaultLookback = "03:00:00",
        HeartbeatInterval = "00:00:00.200",
        Topics = new Dictionary<string, object> { ["temps"] = new { NameFilter = "Plant.*" } },
    };

    [Fact]
    public async Task Catalogue_recorded_values_stream_updates_with_expired_marker_and_test()
    {
        await using var server = await PiWebApiStandIn.StartAsync(Data());
        var module = new PiSystemPluginModule();
        await using var pi = await DeployAsync(module, "pi", Settings(server));

        // Catalogue: the topic path lists the points its name filter matches.
        var descriptor = (await pi.DescribedAsync()).Single();
        Assert.Equal(new[] { "pi/temps" }, descriptor.BindingPaths);
        Assert.Equal(new[] { "pi/Plant.*/[Tag:path]" }, descriptor.Templates);
        // Two rows, for Plant.Temp1 and Plant.Temp2; Other.Flow fails the Plant.* filter.
        Assert.Equal(2, pi.Range("pi/temps").Rows.RowCount);

        // Recorded values over the pushed-down window, with PI's quality flags mapped to 192 / 64 / 0.
        var path = "pi/Plant.*/" + Temp1;
        // Both bounds are inclusive, so the window from T0 to T0 plus four minutes takes all five
        // recorded values.
        var range = pi.Range(path, Where(Ts(PushdownCompareOp.Gte, T0), Ts(PushdownCompareOp.Lte, T0.AddMinutes(4))));
        // Good maps to 192, questionable and substituted to 64, and bad to 0; the state value also
        // comes out as 0 even though it is flagged good.
        Assert.Equal(new[] { 192, 64, 64, 0, 0 }, range.Rows.Col<IntColumn>("Quality").Values);
        var values = range.Rows.Col<DoubleColumn>("Value");
        Assert.Equal(new[] { 71.5, 72.0, 72.5, 99.0 }, values.Values.Take(4));
        // Only the state value, which carries no number, has a null Value.
        Assert.Equal(new[] { false, false, false, false, true }, values.Nulls);

        // Stream updates: a snapshot of recorded values, then what PI records after registration.
        var sub = Guid.NewGuid();
        Assert.Equal(SubscriptionStatus.Active, pi.Subscribe(sub, path).Status);
        await WaitUntilAsync(() => pi.Sink.Has(sub, SubscriptionStatus.SnapshotComplete), "the snapshot");
        // The snapshot holds all five recorded values, since they fall inside the lookback.
        Assert.Equal(5, pi.Sink.Of(sub, EmitKind.Snapshot).Single().RowCount);
        server.Record("F1DPt1", new PiValueData(Iso(DateTime.UtcNow), 73.25));
        await WaitUntilAsync(() => Updates(pi, sub).Contains(73.25), "a stream update");

        // The marker expires: the connector registers again and reads the gap from recorded values.
        server.ExpireMarkers();
        server.Record("F1DPt1", new PiValueData(Iso(DateTime.UtcNow), 74.5));
        await WaitUntilAsync(() => server.Registrations >= 2 && Updates(pi, sub).Contains(74.5), "the value recorded across the expired marker");

        // Test: version over Basic auth; a wrong password is an authentication failure.
        var test = await TestAsync(module, Settings(server));
        Assert.True(test.Success, test.Summary);
        Assert.Equal("1.19.1.23", test.Diagnostics!["version"]);
        var refused = await TestAsync(module, Settings(server, "wrong"));
        Assert.False(refused.Success);
        // The refusal is reported once, against the AuthMode field under the Authentication
        // criterion.
        Assert.Equal(("Authentication", "AuthMode"), (refused.Errors.Single().Criterion, refused.Errors.Single().Field));
    }

    [Fact]
    public async Task A_token_endpoint_that_outlasts_the_http_timeout_yields_no_token()
    {
        // Accepts connections but never answers.
        using var endpoint = new TcpListener(IPAddress.Loopback, 0);
        endpoint.Start();
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) };
        // Port 0 gave the listener a free ephemeral port, and the 200 ms client timeout ends the
        // provider's wait for an answer there.
        var tokens = new PiBearerTokenProvider(http, $"http://127.0.0.1:{((IPEndPoint)endpoint.LocalEndpoint).Port}/token", "reader", "s3cret", null, NullLogger.Instance);

        // The timeout surfaces as a null token rather than as an exception.
        Assert.Null(await tokens.GetTokenAsync(CancellationToken.None));
    }

    /// <summary>
    /// Flattens the Value columns of every update emission for the subscription, so a wait can look
    /// for one recorded number.
    /// </summary>
    private static List<double> Updates(Deployed pi, Guid sub) =>
        pi.Sink.Of(sub, EmitKind.Update).SelectMany(r => r.Col<DoubleColumn>("Value").Values).ToList();
}
