using MediatR;
using Microsoft.AspNetCore.SignalR;
using Selravo.Collector.Hubs;

namespace Selravo.Collector.Application.Preview;

/// <summary>
/// Delivers preview live-data deltas to the instance's SignalR group by mapping the
/// notification to the wire DTO.
/// </summary>
internal sealed class PreviewDataAppendedSignalRHandler : INotificationHandler<PreviewDataAppendedNotification>
{
  private readonly IHubContext<CollectorHub, ICollectorHubClient> _hub;

  /// <summary>Constructs the handler over the collector hub context.</summary>
  public PreviewDataAppendedSignalRHandler(IHubContext<CollectorHub, ICollectorHubClient> hub) => _hub = hub;

  /// <inheritdoc />
  public Task Handle(PreviewDataAppendedNotification notification, CancellationToken cancellationToken)
  {
    var dto = new PreviewDataDeltaDto(notification.InstanceId, notification.Tagname, notification.Sample);
    // Delivery is scoped to the instance's group, and the sample is forwarded unchanged inside the
    // DTO. A send failure is not caught here and reaches whoever published the notification.
    return _hub.Clients.Group(CollectorHub.InstanceGroup(notification.InstanceId))
               .ReceivePreviewData(dto);
  }
}
