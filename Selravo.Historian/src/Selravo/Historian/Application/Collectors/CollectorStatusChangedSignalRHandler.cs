using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Historian.App;
using Selravo.Historian.Collectors;

namespace Selravo.Historian.Application.Collectors;

/// <summary>
/// Forwards every <see cref="CollectorStatusChangedNotification"/> to all connected
/// SignalR clients so the UI's collectors connected/disconnected indicator updates in
/// real time.
/// </summary>
internal sealed class CollectorStatusChangedSignalRHandler
    : INotificationHandler<CollectorStatusChangedNotification>
{
    private readonly IHubContext<UIHub, IUIHubClient> _hub;

    public CollectorStatusChangedSignalRHandler(IHubContext<UIHub, IUIHubClient> hub)
    {
        _hub = hub;
    }

    public Task Handle(CollectorStatusChangedNotification notification, CancellationToken cancellationToken)
    {
        var model =
            CollectorCatalogMapper.ToUpdate(notification.Plugin, notification.Removed);

        // Every connected client receives every change, with no per-group filtering. The send task
        // is returned rather than awaited, so a failed broadcast surfaces to whoever awaits the
        // publish.
        return _hub.Clients.All.ReceiveCollectorStatus(model);
    }
}
