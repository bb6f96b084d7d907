/*
 * Exercises the SignalR surfaces on a `KestrelAtlasHost` that the whole class shares through
 * `IClassFixture`. Every test therefore talks to the same loopback Program and the same model
 * repository, and each test that writes uses a domain name of its own ("live", "streamed"). Models
 * are built over HTTP with the `PlantModel` helpers and their world is compiled before any hub is
 * opened. The value stream goes through `AtlasClient`, while the instance stream and the connector
 * hub use raw hub connections with MessagePack and `ConnectorMessagePackOptions`. The alias test
 * builds a `ConnectorRegistry` directly and never touches the host.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Client;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Shared.Ingestion;
using static Selravo.Atlas.Tests.PlantModel;

namespace Selravo.Atlas.Tests;

/// <summary>
/// The two SignalR surfaces on loopback ports: the value hub as 031's AtlasClient sees it, and the
/// connector hub as a Connect instance sees it.
/// </summary>
public class AtlasHubTests(KestrelAtlasHost host) : IClassFixture<KestrelAtlasHost>
{
    /// <summary>
    /// Bounds both the stream cancellation token and the polling in `Until`, so a frame that never
    /// arrives or a connector that never leaves fails the test after 15 seconds instead of hanging
    /// the run.
    /// </summary>
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);
    /// <summary>
    /// A plain `HttpClient` on `BaseUrl` rather than `host.CreateClient()`, because this host
    /// listens on a real loopback port that SignalR clients also connect to.
    /// </summary>
    private readonly HttpClient _http = new() { BaseAddress = new Uri(host.BaseUrl) };

    [Fact]
    public async Task AtlasClient_streams_a_type_description_and_its_new_shape_after_a_recompile()
    {
        // The world is compiled before subscribing, so the first frame the test reads already
        // describes Pump with Speed.
        await CreateTypesAsync(_http, "live");
        await CreateInstancesAsync(_http, "live");
        await CompileAsync(_http, "live");

        await using var client = new AtlasClient(host.BaseUrl, "main", "live");
        await client.ConnectAsync();
        using var cts = new CancellationTokenSource(Patience);
        // The enumerator takes the same token, so each `MoveNextAsync` gives up after `Patience`
        // rather than waiting forever.
        await using var frames = client.SubscribeToTypeDescriptionAsync(Uri("live", "Pump"), cts.Token).GetAsyncEnumerator(cts.Token);

        Assert.True(await frames.MoveNextAsync());
        Assert.Equal(Uri("live", "Pump"), frames.Current.TypeUri);
        Assert.Contains(frames.Current.Schema!, f => f.Uri == Uri("live", "Speed"));
        // Flow is absent from the first frame, so its presence in the second frame can only come
        // from the property added and compiled below.
        Assert.DoesNotContain(frames.Current.Schema!, f => f.Uri == Uri("live", "Flow"));

        // A new property on the type changes its shape: the recompiled world sends a new frame.
        await Created(_http.PostAsJsonAsync("/app/branches/main/domains/live/properties",
            new { name = "Flow", label = "Flow", comment = "m3/h", attachToTypes = new[] { "Pump" }, range = "xsd:double" }));
        // The second frame is awaited only after this recompile; the first `MoveNextAsync` has
        // already consumed the original shape.
        await CompileAsync(_http, "live");

        Assert.True(await frames.MoveNextAsync());
        Assert.Contains(frames.Current.Schema!, f => f.Uri == Uri("live", "Flow"));
        // A changed shape arrives as a live description, not as a deletion of the type.
        Assert.False(frames.Current.Deleted);
    }

    [Fact]
    public async Task An_instance_stream_carries_watermarks_only_when_asked()
    {
        await CreateTypesAsync(_http, "streamed");
        await CreateInstancesAsync(_http, "streamed");
        await CompileAsync(_http, "streamed");

        var connection = new HubConnectionBuilder().WithUrl($"{host.BaseUrl}/hubs/v1/branches/main/domains/streamed/subscribe");
        // The client registers MessagePack with the shared connector serializer options, as the
        // connector hub test below does.
        connection.Services.AddSingleton<IHubProtocol>(new MessagePackHubProtocol(Options.Create(
            new MessagePackHubProtocolOptions { SerializerOptions = ConnectorMessagePackOptions.Options })));
        await using var hub = connection.Build();
        await hub.StartAsync();

        foreach (var watermarks in new[] { false, true })
        {
            // Arguments are the instance id, a tick range from 0 to now, and the watermark flag.
            // `ToListAsync` drains the stream to completion, and each run expects exactly one row
            // set, whose `Watermarks` is non-null only when the flag was true.
            var rows = await hub.StreamAsync<ValueRowSetDto>("StreamInstance", "P-1", 0L, DateTime.UtcNow.Ticks, watermarks).ToListAsync();
            Assert.Equal(watermarks, Assert.Single(rows).Watermarks is not null);
        }
    }

    [Fact]
    public async Task A_connector_handshakes_on_the_connector_hub_and_is_listed_until_it_leaves()
    {
        // The connector hub speaks MessagePack with the shared connector options.
        var connection = new HubConnectionBuilder().WithUrl($"{host.BaseUrl}{ConnectorHubRoute.Path}");
        connection.Services.AddSingleton<IHubProtocol>(new MessagePackHubProtocol(Options.Create(
            new MessagePackHubProtocolOptions { SerializerOptions = ConnectorMessagePackOptions.Options })));
        await using var connect = connection.Build();
        await connect.StartAsync();

        // One datasource, "historian", advertising a single path.
        var advertisement = new ConnectorAdvertisement("connect-test", "Test Connect",
        [
            new DatasourceDescriptor("historian", [], ["plant/pump/speed"], []),
        ]);
        var handshake = await connect.InvokeAsync<HandshakeResponse>("Handshake", advertisement);
        // A non-empty session id is the sign that the handshake was accepted.
        Assert.NotEqual(Guid.Empty, handshake.AtlasSessionId);

        var listed = await _http.GetFromJsonAsync<JsonElement>("/app/connectors");
        // Matching on the raw JSON text keeps the check independent of the listing's shape.
        Assert.Contains("connect-test", listed.GetRawText());

        await connect.StopAsync();
        // Removal from the listing follows the disconnect asynchronously, so the test polls
        // instead of asserting once.
        await Until(async () => !(await _http.GetStringAsync("/app/connectors")).Contains("connect-test"));
    }

    [Fact]
    public void An_alias_returns_to_the_connector_it_shadowed_when_the_holder_leaves()
    {
        // No host is involved: the registry gets null loggers and its own events object.
        var registry = new ConnectorRegistry(NullLogger<ConnectorRegistry>.Instance,
            new ConnectorRegistryEvents(NullLogger<ConnectorRegistryEvents>.Instance));
        // Both connectors put a datasource under the same alias "Boiler", and "b" registers after
        // "a".
        foreach (var id in new[] { "a", "b" })
            registry.Register(id, new ConnectorAdvertisement($"connect-{id}", "Test Connect",
                [new DatasourceDescriptor($"ds-{id}", [], [$"ds-{id}/speed"], [], Alias: "Boiler")]));
        Assert.True(registry.TryResolve("Boiler/speed", out var route));
        // While both are present, the later registration holds the alias.
        Assert.Equal("b", route.ConnectionId);

        registry.Unregister("b");
        Assert.True(registry.TryResolve("Boiler/speed", out route));
        // Once "b" unregisters, the alias resolves to "a" again instead of disappearing.
        Assert.Equal("a", route.ConnectionId);
        // The handover leaves no collision recorded.
        Assert.Empty(registry.AliasCollisions());
    }

    /// <summary>
    /// Checks the condition before any delay, so an already-true condition returns at once;
    /// otherwise it retries every 50 ms until `Patience` runs out.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        var deadline = DateTime.UtcNow + Patience;
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }
}
