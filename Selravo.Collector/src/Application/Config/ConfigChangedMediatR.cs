/*
 * Publishing the payload-less notification through MediatR makes the handler tell every client
 * connected to the UI hub only that configuration changed.
 */
using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Collector.Hubs;

namespace Selravo.Collector.Application.Config;

public sealed record ConfigChangedNotification : INotification;

internal sealed class ConfigChangedSignalRHandler(IHubContext<UIHub, IUIHubClient> hub) : INotificationHandler<ConfigChangedNotification>
{
    private readonly IHubContext<UIHub, IUIHubClient> _hub = hub;

    public Task Handle(ConfigChangedNotification notification, CancellationToken cancellationToken)
    {
        return _hub.Clients.All.ReceiveConfigChanged();
    }
}
