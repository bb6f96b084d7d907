using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// SignalR hub for connectors. A connector dials this hub, does the handshake via
/// <see cref="Handshake"/>, then pushes subscription rows, status transitions and watermarks.
/// </summary>
public sealed class ConnectorHub : Hub
{
    private readonly IConnectorRegistry _registry;
    private readonly IConnectorSubscriptionReceiver _subscriptionReceiver;
    private readonly AtlasSessionId _sessionId;
    private readonly ILogger<ConnectorHub> _log;

    public ConnectorHub(IConnectorRegistry registry, IConnectorSubscriptionReceiver subscriptionReceiver,
                        AtlasSessionId sessionId, ILogger<ConnectorHub> log)
    {
        _registry = registry;
        _subscriptionReceiver = subscriptionReceiver;
        _sessionId = sessionId;
        _log = log;
    }

    /// <summary>Connector → Atlas handshake RPC.</summary>
    public Task<HandshakeResponse> Handshake(ConnectorAdvertisement advertisement)
    {
        // Rejects a missing advertisement before anything is registered, so the registry never
        // holds a null entry for this connection.
        ArgumentNullException.ThrowIfNull(advertisement);
        // Registration is keyed by the SignalR connection id; the disconnect override removes the
        // same key, so a connector lives in the registry for exactly one connection.
        _registry.Register(Context.ConnectionId, advertisement);
        _log.LogInformation("Connector '{ConnectorId}' ({DisplayName}) handshook on connection {ConnectionId} with {DatasourceCount} datasource(s)",
            advertisement.ConnectorId, advertisement.DisplayName, Context.ConnectionId, advertisement.Datasources.Count);
        // Every handshake on this hub instance returns the same injected session id, letting a
        // connector tell when it is talking to a different Atlas session.
        return Task.FromResult(new HandshakeResponse(_sessionId.Value));
    }

    /// <summary>A connector pushes a batch of a Subscription's rows; <paramref name="kind"/>
    /// distinguishes the kind of emission.</summary>
    public Task PushSubscriptionRows(Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The connection id is passed along so the receiver can tie the rows to the connector that
        // registered on this connection.
        _subscriptionReceiver.OnRows(Context.ConnectionId, subscriptionId, rows, kind, asOfT);
        return Task.CompletedTask;
    }

    /// <summary>A connector reports a Subscription's status transition, with an optional reason.</summary>
    public Task PushSubscriptionStatus(Guid subscriptionId, SubscriptionStatus status, string? reason)
    {
        _subscriptionReceiver.OnStatus(Context.ConnectionId, subscriptionId, status, reason);
        return Task.CompletedTask;
    }

    /// <summary>A connector advances a Subscription's watermark to
    /// <paramref name="watermarkT"/>, with no row payload.</summary>
    public Task PushSubscriptionWatermark(Guid subscriptionId, long watermarkT)
    {
        _subscriptionReceiver.OnWatermark(Context.ConnectionId, subscriptionId, watermarkT);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Unregisters before the base handler runs, so whatever the disconnect reason (a null
        // exception means a clean close) the connector leaves the registry.
        _registry.Unregister(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
