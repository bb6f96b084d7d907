extern alias atlas;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using AtlasConnectors = atlas::Selravo.Atlas.Infrastructure.Connectors;

namespace Selravo.OpcUa.Tests;

/// <summary>
/// The Connect OPC UA plug-in, loaded by Connect's own Program from its Plugins folder, advertised
/// to Atlas's own Program and read through Atlas's code, against the stand-in OPC UA server.
/// </summary>
public sealed class ConnectOpcUaAtlasTests : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync creates the hosts, so disposal checks each one.
    /// </summary>
    private PlantServer? _plant;
    private AtlasServer? _atlas;
    private ConnectServer? _connect;

    public Task InitializeAsync()
    {
        _plant = new PlantServer();
        _atlas = new AtlasServer();
        // Connect is given Atlas's port, so Atlas has to exist first.
        _connect = new ConnectServer(_atlas.Port);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // Each host is stopped and its folder removed even when one before it fails to stop.
        try
        {
            // Hosts are stopped in reverse order of creation: Connect, then the Atlas it points
            // at, then the plant server.
            try { if (_connect is not null) await _connect.DisposeAsync(); }
            finally { if (_atlas is not null) await _atlas.DisposeAsync(); }
        }
        finally { if (_plant is not null) await _plant.DisposeAsync(); }
    }

    [Fact]
    public async Task An_OPC_UA_connector_of_Connect_is_advertised_to_Atlas_and_read_through_it_by_range_and_live()
    {
        var api = _connect!.CreateClient();
        var created = await api.PostAsJsonAsync("/app/connectors", new
        {
            type = "OPCFoundation.OpcUa", name = "Plant",
            settings = new { Url = PlantServer.Url, AutoAcceptUntrusted = true, PublishingInterval = 100 },
        });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = (await created.Content.ReadFromJsonAsync<JsonObject>())!["id"]!.GetValue<string>();
        // Creating the connector does not enable it. The separate enable call is expected to
        // answer 204.
        Assert.Equal(HttpStatusCode.NoContent, (await api.PatchAsJsonAsync($"/app/connectors/{id}/enabled", new { enabled = true })).StatusCode);

        // Atlas's registry shows the datasource, one binding path per variable, once the browse is done.
        var atlasServices = _atlas!.Services;
        var registry = atlasServices.GetRequiredService<AtlasConnectors.IConnectorRegistry>();
        // Set by TryResolve inside the poll, so it is only meaningful once the poll returns.
        AtlasConnectors.ConnectorRoute route = null!;
        // A binding path is the connector id, a slash, then the dotted variable path. Atlas gets
        // up to 20 seconds to route it.
        await Poll.UntilAsync(() => registry.TryResolve(id + "/Plant.Line1.Temp", out route), 20, "Atlas to route the OPC UA variables");
        // The datasource id is "opcua:" plus the connector id. Single fails if it is advertised
        // more than once.
        var datasource = registry.Snapshot().SelectMany(c => c.Advertisement.Datasources).Single(d => d.DatasourceId == "opcua:" + id);
        // The paths are sorted before comparing because the advertised order is not part of the
        // contract.
        Assert.Equal(
            new[] { "Plant.Line1.Alarm", "Plant.Line1.Level", "Plant.Line1.Motor", "Plant.Line1.Temp", "Plant.Line2.Decibels.Raw", "Plant.Line2.Temp" }.Select(p => id + "/" + p),
            datasource.BindingPaths.Order());

        // Range: the history served so far, oldest first, with the OPC quality byte of each status code.
        var backfill = atlasServices.GetRequiredService<AtlasConnectors.IConnectorBackfillDispatcher>();
        ValueTask<ConnectorRangeResponse> Range(string variable) =>
            backfill.GetRangeAsync(route, new ConnectorRangeRequest(id + "/" + variable, PushdownRequest.Empty), CancellationToken.None);
        static int[] Quality(CompoundRowSet rows) => rows.Columns.OfType<IntColumn>().Single(c => c.Name == "Quality").Values;
        CompoundRowSet temp = null!;
        // History keeps growing while the server runs, so the test waits for at least three rows.
        // temp keeps the last read.
        await Poll.UntilAsync(async () => (temp = (await Range("Plant.Line1.Temp")).Rows).RowCount >= 3, 15, "the history of Plant.Line1.Temp");
        var values = temp.Columns.OfType<DoubleColumn>().Single(c => c.Name == "Value").Values;
        // The first value is 20.0, and sorted plus distinct means the values strictly increase.
        Assert.True(values[0] == 20.0 && values.SequenceEqual(values.Order()) && values.Distinct().Count() == values.Length, string.Join(",", values));
        Assert.All(Quality(temp), q => Assert.Equal(192, q));
        // Level is expected to hold exactly one row, with uncertain quality 88.
        Assert.Equal(new[] { 88 }, Quality((await Range("Plant.Line1.Level")).Rows));

        // Live: Atlas subscribes through the link; the current value comes as the snapshot, then the changes as updates.
        var receiver = atlasServices.GetRequiredService<AtlasConnectors.IConnectorSubscriptionReceiver>();
        var dispatcher = atlasServices.GetRequiredService<AtlasConnectors.IConnectorSubscriptionDispatcher>();
        var rows = new ConcurrentQueue<AtlasConnectors.SubscriptionRowsReceived>();
        var statuses = new ConcurrentQueue<SubscriptionStatus>();
        var subscriptionId = Guid.NewGuid();
        // The receiver's events carry every subscription, so only this subscription's id is kept.
        void OnRows(AtlasConnectors.SubscriptionRowsReceived e) { if (e.SubscriptionId == subscriptionId) rows.Enqueue(e); }
        void OnStatus(AtlasConnectors.SubscriptionStatusReceived e) { if (e.SubscriptionId == subscriptionId) statuses.Enqueue(e.Status); }
        receiver.RowsReceived += OnRows;
        receiver.StatusReceived += OnStatus;
        try
        {
            // One request, so exactly one acknowledgement, which must be Active.
            var acks = await dispatcher.SubscribeAsync(route, new[] { new SubscriptionRequest(subscriptionId, id + "/Plant.Line2.Temp", PushdownRequest.Empty, "live test") }, CancellationToken.None);
            Assert.Equal(SubscriptionStatus.Active, Assert.Single(acks).Status);
            await Poll.UntilAsync(() => rows.Count(r => r.Kind == EmitKind.Update) >= 3, 15, "live updates of Plant.Line2.Temp");
            // The snapshot has to arrive before any update.
            Assert.Equal(EmitKind.Snapshot, rows.First().Kind);
            Assert.Contains(SubscriptionStatus.SnapshotComplete, statuses);
            var live = rows.Select(r => r.Rows.Columns.OfType<DoubleColumn>().Single(c => c.Name == "Value").Values.Single()).ToList();
            Assert.True(live.SequenceEqual(live.Order()) && live.Distinct().Count() >= 3, string.Join(",", live));
        }
        finally
        {
            // Unsubscribing and unhooking sit in finally so that a failed assertion does not leave
            // the subscription or the handlers behind.
            await dispatcher.UnsubscribeAsync(route, new[] { subscriptionId }, CancellationToken.None);
            receiver.RowsReceived -= OnRows;
            receiver.StatusReceived -= OnStatus;
        }
    }
}
