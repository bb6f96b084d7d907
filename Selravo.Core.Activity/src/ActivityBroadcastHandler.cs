/*
 * Forwards each recorded-activity notification published through MediatR to the broadcaster,
 * passing the event and cancellation token unchanged.
 */
using MediatR;

namespace Selravo.Core.Activity;

public sealed class ActivityBroadcastHandler(IActivityBroadcaster broadcaster) : INotificationHandler<ActivityRecordedNotification>
{
    public Task Handle(ActivityRecordedNotification notification, CancellationToken cancellationToken) =>
        broadcaster.BroadcastAsync(notification.Event, cancellationToken);
}
