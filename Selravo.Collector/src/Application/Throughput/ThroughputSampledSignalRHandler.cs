using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Collector.Hubs;

namespace Selravo.Collector.Application.Throughput;

/// <summary>
/// Delivers throughput samples to the instance's SignalR group by forwarding the
/// notification as a wire DTO.
/// </summary>
internal sealed class ThroughputSampledSignalRHandler : INotificationHandler<ThroughputSampledNotification>
{
  private readonly IHubContext<CollectorHub, ICollectorHubClient> _hub;

  /// <summary>Constructs the handler over the collector hub context.</summary>
  public ThroughputSampledSignalRHandler(IHubContext<CollectorHub, ICollectorHubClient> hub) => _hub = hub;

  /// <inheritdoc />
  public Task Handle(ThroughputSampledNotification notification, CancellationToken cancellationToken) =>
    _hub.Clients.Group(CollectorHub.InstanceGroup(notification.InstanceId))
        .ReceiveThroughput(new ThroughputSampleDto(notification.InstanceId, notification.At, notification.PointsPerSec));
}
