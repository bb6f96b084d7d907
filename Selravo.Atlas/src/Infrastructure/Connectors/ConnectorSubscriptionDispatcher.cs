using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.Presentation.Hubs;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Reference <see cref="IConnectorSubscriptionDispatcher"/>. <b>E2+E10:</b> dispatches the full
/// <see cref="SubscriptionRequest"/> batch to the resolved connector connection as ONE ack-bearing
/// hub invoke and returns the genuine <see cref="IReadOnlyList{T}"/> of
/// <see cref="SubscriptionAck"/> the driver's hub method returned — the driver-side reconciler is
/// the sole authority for each subscription's acknowledgement. The IHubContext targets whichever
/// ConnectionId the registry resolved, which is the connector's own connection id; the driver was
/// the one that announced it.
/// </summary>
/// <remarks>
/// The hub-side method the call dispatches to is
/// <c>ConnectorHub.Subscribe(IReadOnlyList&lt;SubscriptionRequest&gt;) :
/// Task&lt;IReadOnlyList&lt;SubscriptionAck&gt;&gt;</c>. The hub is a transport peer (no agent
/// dependency), so the request crosses it as the <see cref="SubscriptionRequest"/> wire-DTO.
/// E10 (06 §2.9): the ack list rides back whole; Subscribe is a List not a Grid.
/// </remarks>
public sealed class ConnectorSubscriptionDispatcher : IConnectorSubscriptionDispatcher
{
    private readonly IHubContext<ConnectorHub> _hub;
    private readonly IConnectorSubscriptionLabels _labels;

    public ConnectorSubscriptionDispatcher(IHubContext<ConnectorHub> hub, IConnectorSubscriptionLabels labels)
    {
        _hub = hub;
        _labels = labels;
    }

    public async ValueTask<IReadOnlyList<SubscriptionAck>> SubscribeAsync(
        ConnectorRoute route,
        IReadOnlyList<SubscriptionRequest> requests,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(requests);

        // An empty batch makes no hub round trip and leaves labels untouched.
        if (requests.Count == 0)
            return [];

        // Seed the dispatcher-side label table BEFORE the originator arms anything, so the
        // subscriptions in this batch are never named only as "unlabelled".
        _labels.SetMany(requests);

        // The ack list is returned as the connector produced it; a failed or cancelled invoke
        // propagates, and the labels already seeded for this batch remain.
        var acks = await _hub.Clients
            .Client(route.ConnectionId)
            .InvokeAsync<IReadOnlyList<SubscriptionAck>>("Subscribe", requests, ct);

        return acks;
    }

    public async ValueTask UnsubscribeAsync(
        ConnectorRoute route,
        IReadOnlyList<Guid> subscriptionIds,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(subscriptionIds);

        if (subscriptionIds.Count == 0)
            return;

        // Send the whole id list as one argument — the driver-side endpoint receives
        // `IReadOnlyList<Guid> subscriptionIds`. Fire-and-forget, unlike the ack-bearing Subscribe
        // path: the driver-side handler stops the matching dispatch/poll work.
        await _hub.Clients
            .Client(route.ConnectionId)
            .SendAsync("Unsubscribe", subscriptionIds, ct);

        // Labels are dropped only after the send completes; if the send throws, the labels stay.
        _labels.RemoveMany(subscriptionIds);
    }
}
