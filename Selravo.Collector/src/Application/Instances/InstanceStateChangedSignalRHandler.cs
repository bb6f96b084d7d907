using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Collector.Hubs;
using Selravo.Core.Plugins;
using Selravo.Core.UI.Contracts;

namespace Selravo.Collector.Application.Instances;

/// <summary>
/// Pushes instance-state updates to SignalR clients by mapping the notification to a
/// wire DTO and sending <c>ReceiveInstanceState</c> to every connected client.
/// </summary>
internal sealed class InstanceStateChangedSignalRHandler : INotificationHandler<InstanceStateChangedNotification>
{
  private readonly IHubContext<UIHub, IUIHubClient> _hub;
  private readonly PluginRuntimeStore _runtime;

  /// <summary>Constructs the handler over the UI hub context and the runtime store.</summary>
  public InstanceStateChangedSignalRHandler(IHubContext<UIHub, IUIHubClient> hub, PluginRuntimeStore runtime)
  {
    _hub = hub;
    _runtime = runtime;
  }

  /// <inheritdoc />
  public Task Handle(InstanceStateChangedNotification notification, CancellationToken cancellationToken)
  {
    // Recompute the friendly status at wire time from the runtime store.
    PluginInstanceStatus status = PluginStatusMapper.ToStatus(_runtime.Get(notification.InstanceId), notification.Enabled);
    var dto = new InstanceStateUpdateDto(
        notification.InstanceId, status,
        notification.StartedAt, notification.BufferCount, notification.TagCount);
    // Unlike the throughput and preview pushes, state goes to every connected client, not an
    // instance group, and send failures are not caught here.
    return _hub.Clients.All.ReceiveInstanceState(dto);
  }
}
