using MediatR;

using Microsoft.AspNetCore.SignalR;

using Selravo.Historian.Application.Licensing;
using Selravo.Historian.Shared;
using Selravo.Storage.Notifications;

namespace Selravo.Historian.Application.Data;

/// <summary>
/// Handles TVQsAddedNotification and pushes data to SignalR clients subscribed to the specific tagname.
/// </summary>
internal sealed class TVQsAddedSignalRHandler(
    IHubContext<HistorianHub> hub,
    SignalRSubscriptionManager subscriptionManager,
    IHistorianLicenseGate licenseGate) : INotificationHandler<TVQsAddedNotification>
{
    private readonly IHubContext<HistorianHub> _hub = hub;
    private readonly SignalRSubscriptionManager _subscriptionManager = subscriptionManager;
    private readonly IHistorianLicenseGate _licenseGate = licenseGate;


    public async Task Handle(TVQsAddedNotification notification, CancellationToken cancellationToken)
    {
        // No live data leaves once the licence has lapsed; the samples are still stored.
        if (_licenseGate.CheckEgress().IsFailure)
        {
            return;
        }

        // Each sample is sent separately and in batch order, first to the exact tag group, then to
        // every matching wildcard group.
        foreach (var tvq in notification.TVQs)
        {
            var response = new HubResponse
            {
                Dataset = notification.Dataset,
                Tagname = notification.Tagname,
                TVQ = new Shared.TVQ
                {
                    Timestamp = tvq.Timestamp,
                    Value = tvq.Value,
                    Quality = tvq.Quality
                }
            };

            // Send to the specific tagname group
            var specificGroup = $"data-{notification.Dataset}-{notification.Tagname}";
            // Sends are awaited one after another, so a cancelled token stops every send still
            // pending for this batch.
            await _hub.Clients.Group(specificGroup).SendAsync("Data", response, cancellationToken);

            // Send to wildcard group (clients subscribed with "*")
            var wildcardGroup = _subscriptionManager.GetMatchingDataGroups(notification.Dataset, notification.Tagname);
            // The wildcard groups are looked up again for each sample, with the same dataset and
            // tagname each time.
            foreach (var group in wildcardGroup)
            {
                await _hub.Clients.Group(group).SendAsync("Data", response, cancellationToken);
            }
        }
    }
}
