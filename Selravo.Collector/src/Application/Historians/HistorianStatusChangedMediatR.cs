/*
 * A MediatR notification carries only a historian id, and the handler broadcasts that id with its
 * status from CollectorHistorianLinks to every connected UI hub client.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Collector.Hubs;
using Selravo.Core.UI.Contracts;

namespace Selravo.Collector.Application.Historians;

public sealed record HistorianStatusChangedNotification(string HistorianId) : INotification;

public sealed record HistorianStatusUpdateDto(string HistorianId, PluginInstanceStatus Status);

internal sealed class HistorianStatusChangedSignalRHandler : INotificationHandler<HistorianStatusChangedNotification>
{
    private IHubContext<UIHub, IUIHubClient> _hub;
    private CollectorHistorianLinks _links;

    public HistorianStatusChangedSignalRHandler(IHubContext<UIHub, IUIHubClient> hub, CollectorHistorianLinks links)
    {
        (_hub, _links) = (hub, links);
    }

    public Task Handle(HistorianStatusChangedNotification notification, CancellationToken cancellationToken)
    {
        // The status is looked up when the handler runs, so clients get the value at that moment
        // rather than one captured at publish time.
        return _hub.Clients.All.ReceiveHistorianStatus(new HistorianStatusUpdateDto(notification.HistorianId, _links.Status(notification.HistorianId)));
    }
}
