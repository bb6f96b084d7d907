/*
 * Converts each tag change notification into a TagChangedResponse and pushes it as a "TagChanged"
 * SignalR message. It sends first to the group named for the exact dataset and tag, then to every
 * further group that the subscription manager reports as matching. Sends are awaited one after
 * another, so an exception from one send stops the sends after it.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Historian.Shared;
using Selravo.Storage.Notifications;

namespace Selravo.Historian.Application.Tags;

/// <summary>
/// Handles tag change notifications and broadcasts them to SignalR subscribers.
/// </summary>
internal sealed class TagChangedSignalRHandler : INotificationHandler<TagChangedNotification>
{
    private readonly IHubContext<HistorianHub> _hub;
    private readonly SignalRSubscriptionManager _subscriptionManager;

    public TagChangedSignalRHandler(
        IHubContext<HistorianHub> hub,
        SignalRSubscriptionManager subscriptionManager)
    {
        _hub = hub;
        _subscriptionManager = subscriptionManager;
    }

    public async Task Handle(TagChangedNotification notification, CancellationToken cancellationToken)
    {
        // TagInfo stays null when the notification has none, and Type is cast by numeric value, so
        // both NotificationType enums must keep matching member values.
        var response = new TagChangedResponse
        {
            Dataset = notification.Dataset,
            Tagname = notification.Tagname,
            TagInfo = notification.TagInfo is null ? null : TagInfoExtensions.From(notification.TagInfo),
            Type = (Selravo.Historian.Shared.NotificationType)notification.Type,
            Timestamp = notification.Timestamp
        };

        // Send to specific tag group
        var tagGroupName = $"tag-{notification.Dataset}-{notification.Tagname}";
        // For dataset "plant" and tag "temp", the group name is "tag-plant-temp".
        await _hub.Clients.Group(tagGroupName).SendAsync("TagChanged", response, cancellationToken);

        // Also send to any matching tag groups
        var matchingGroups = _subscriptionManager.GetMatchingTagGroups(notification.Dataset, notification.Tagname);
        foreach (var group in matchingGroups)
        {
            // SignalR delivers once per group, so a connection that belongs to several of these
            // groups receives the message several times.
            await _hub.Clients.Group(group).SendAsync("TagChanged", response, cancellationToken);
        }
    }
}
