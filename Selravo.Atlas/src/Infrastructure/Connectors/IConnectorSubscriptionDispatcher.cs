using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Server-side seam for forwarding subscribe/unsubscribe commands down a
/// registered connector's wire. The reader bridge uses this without
/// depending on the hub's dispatch internals.
/// </summary>
public interface IConnectorSubscriptionDispatcher
{
    /// <summary>
    /// One ack list is returned for the batch of requests sent down the route.
    /// </summary>
    ValueTask<IReadOnlyList<SubscriptionAck>> SubscribeAsync(
        ConnectorRoute route, IReadOnlyList<SubscriptionRequest> requests, CancellationToken ct);

    /// <summary>
    /// Sends removal of the given subscriptions by id over the same route.
    /// </summary>
    ValueTask UnsubscribeAsync(
        ConnectorRoute route, IReadOnlyList<Guid> subscriptionIds, CancellationToken ct);
}
