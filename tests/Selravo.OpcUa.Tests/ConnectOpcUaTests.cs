using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Connect.Abstractions;
using Selravo.Connect.OPCFoundation.OpcUa;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.OpcUa.Tests;

/// <summary>The Connect OPC UA plug-in, driven through its module as Connect's plug-in host drives it, against the stand-in OPC UA server.</summary>
public sealed class ConnectOpcUaTests : IAsyncLifetime
{
    private readonly PlantServer _plant = new();
    /// <summary>
    /// Each test instance gets its own certificate folder, deleted on disposal.
    /// </summary>
    private readonly string _certificates = Directory.CreateTempSubdirectory("selravo-opcua-connect-").FullName;
    private readonly CancellationTokenSource _lifetime = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Cancelling the plug-in lifetime first lets the instances wind down before the server
        // goes away.
        _lifetime.Cancel();
        await _plant.DisposeAsync();
        await Loopback.DeleteAsync(_certificates);
    }

    [Fact]
    public async Task The_catalogue_is_browsed_and_its_variables_are_read_by_range_and_live()
    {
        var module = new OpcUaPluginModule();
        var test = await module.TestAsync(Context(PlantServer.Url), CancellationToken.None);
        Assert.True(test.Success, test.Summary);
        // An unreachable endpoint is reported as an unsuccessful test result, not thrown.
        Assert.False((await module.TestAsync(Context("opc.tcp://localhost:4840/nowhere"), CancellationToken.None)).Success);

        await using var instance = module.Create(Context(PlantServer.Url));
        var sink = new Sink();
        // The sink is attached before StartAsync so that emissions from the start reach it.
        instance.Datasource.AttachSink(sink);
        await instance.StartAsync(CancellationToken.None);

        // Catalogue: one binding path per variable, named by its dotted display path.
        await Poll.UntilAsync(() => instance.Datasource.Describe().Count > 0, 15, "the catalogue");
        var paths = instance.Datasource.Describe().Single().BindingPaths;
        Assert.Equal(
            new[] { "Plant.Line1.Alarm", "Plant.Line1.Level", "Plant.Line1.Motor", "Plant.Line1.Temp", "Plant.Line2.Decibels.Raw", "Plant.Line2.Temp" },
            paths.Select(p => p["opc/".Length..]).Order());

        // Read: the history the server holds over the default lookback, oldest first; the status code gives the quality.
        double[] values = [];
        // Polled until at least three history samples exist, since the server adds them over time.
        await Poll.UntilAsync(() => (values = ((DoubleColumn)instance.Datasource.GetRange(new ConnectorRangeRequest("opc/Plant.Line1.Temp", PushdownRequest.Empty))
            .Rows.Columns.Single(c => c is DoubleColumn)).Values).Length >= 3, 15, "history");
        Assert.True(values[0] == 20.0 && values.SequenceEqual(values.Order()) && values.Distinct().Count() == values.Length, string.Join(",", values));
        var level = instance.Datasource.GetRange(new ConnectorRangeRequest("opc/Plant.Line1.Level", PushdownRequest.Empty)).Rows;
        // Every Level sample carries quality 88, the same byte RuleTests maps from
        // UncertainSubNormal.
        Assert.All(((IntColumn)level.Columns.Single(c => c is IntColumn)).Values, q => Assert.Equal(88, q));

        // Live: the current value as the snapshot, then the data changes as updates.
        var id = Guid.NewGuid();
        // The second path names no variable. Acknowledgements come back in request order: Active,
        // then NotSupported.
        var acks = instance.Datasource.Subscribe([new SubscriptionRequest(id, "opc/Plant.Line2.Temp", PushdownRequest.Empty, null),
            new SubscriptionRequest(Guid.NewGuid(), "opc/Plant.Nowhere", PushdownRequest.Empty, null)]);
        Assert.Equal([SubscriptionStatus.Active, SubscriptionStatus.NotSupported], acks.Select(a => a.Status));
        await Poll.UntilAsync(() => sink.Rows.Count(r => r.Kind == EmitKind.Update) >= 3, 15, "live updates");
        Assert.Equal(EmitKind.Snapshot, sink.Rows.First().Kind);
        Assert.Contains(SubscriptionStatus.SnapshotComplete, sink.Statuses);
        var live = sink.Rows.Select(r => ((DoubleColumn)r.Rows.Columns.Single(c => c is DoubleColumn)).Values.Single()).ToList();
        Assert.True(live.SequenceEqual(live.Order()) && live.Distinct().Count() >= 3, string.Join(",", live));
    }

    [Fact]
    public async Task Monitoring_asked_for_while_the_server_is_down_goes_live_once_it_is_back()
    {
        // KeepAlivePeriod 100 lets the client notice the outage and the recovery within the polls'
        // bounds.
        await using var client = new OpcUaClient(new OpcUaOptions { Url = PlantServer.Url, AutoAcceptUntrusted = true, PublishingInterval = 100, KeepAlivePeriod = 100 },
            NullLogger.Instance, _certificates);
        var samples = new ConcurrentQueue<OpcUaSample>();
        client.ValueChanged += samples.Enqueue;
        await client.ConnectAsync(CancellationToken.None);

        _plant.TakeDown();
        // While the server is down, asking to monitor must fail rather than be silently queued.
        await Assert.ThrowsAnyAsync<Exception>(() => client.AddMonitoredItemsAsync(["ns=2;s=Plant.Line1.Temp"], CancellationToken.None));
        _plant.BringUp();
        await Poll.UntilAsync(() => client.IsConnected, 15, "the session to come back");

        // The same node asked for again after reconnecting has to go live; at least two values
        // prove updates flow.
        await client.AddMonitoredItemsAsync(["ns=2;s=Plant.Line1.Temp"], CancellationToken.None);
        await Poll.UntilAsync(() => samples.Count >= 2, 15, "live values");
    }

    private PluginContext Context(string url) => new(url, _certificates, _lifetime.Token);

    /// <summary>
    /// A fixed context for the module. Id "opc" becomes the binding-path prefix, and Section
    /// carries the same settings as the direct client test.
    /// </summary>
    private sealed class PluginContext(string url, string certificatesPath, CancellationToken lifetime) : IConnectorPluginContext
    {
        public string Id => "opc";
        public string CertificatesPath => certificatesPath;
        public IConfiguration Section { get; } = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Url"] = url,
            ["AutoAcceptUntrusted"] = "true",
            ["PublishingInterval"] = "100",
        }).Build();
        public ILoggerFactory LoggerFactory => NullLoggerFactory.Instance;
        public IPluginHealthReporter Health => NullPluginHealthReporter.Instance;
        public CancellationToken Lifetime => lifetime;
        /// <summary>
        /// The returned disposable does nothing, and the handler is never called because the
        /// configuration never changes here.
        /// </summary>
        public IDisposable OnConfigChange(Action<IConfiguration> handler) => new CancellationTokenSource();
    }

    /// <summary>
    /// Records what the datasource emits. Concurrent queues are used because callbacks arrive off
    /// the test thread. Watermarks are ignored.
    /// </summary>
    private sealed class Sink : ISubscriptionSink
    {
        public ConcurrentQueue<(EmitKind Kind, CompoundRowSet Rows)> Rows { get; } = new();
        public ConcurrentQueue<SubscriptionStatus> Statuses { get; } = new();

        public void OnRows(Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT) => Rows.Enqueue((kind, rows));
        public void OnStatus(Guid subscriptionId, SubscriptionStatus status, string? reason) => Statuses.Enqueue(status);
        public void OnWatermark(Guid subscriptionId, long watermarkT) { }
    }
}
