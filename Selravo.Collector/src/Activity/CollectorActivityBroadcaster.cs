using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Collector.Hubs;
using Selravo.Core.Activity;
using Selravo.Core.Logging;

namespace Selravo.Collector.Activity;

/// <summary>
/// The Collector's implementation of <see cref="IActivityBroadcaster"/>:
/// broadcasts activity events to connected clients via the Collector's
/// UIHub.
/// </summary>
/// <remarks>
/// <para><b>Audit must not propagate:</b> a broadcast failure is
/// log-only, so a caller can't be broken by a failed push.</para>
/// </remarks>
internal sealed class CollectorActivityBroadcaster : IActivityBroadcaster
{
  private readonly IHubContext<UIHub, IUIHubClient> _hub;
  private readonly ILogger<CollectorActivityBroadcaster> _logger;

  /// <summary>Constructs the broadcaster over the Collector's UIHub context + a typed logger.</summary>
  public CollectorActivityBroadcaster(IHubContext<UIHub, IUIHubClient> hub,
                                      ILogger<CollectorActivityBroadcaster> logger)
  {
    _hub = hub;
    _logger = logger;
  }

  /// <inheritdoc />
  public async Task BroadcastAsync(ActivityEvent activityEvent,
                                   CancellationToken cancellationToken = default)
  {
    // The log identity is the affected entity's (Id, Name).
    var props = CollectorLogProperties.Identity(activityEvent.Entity.Id, activityEvent.Entity.Name);
    // The identity scope is disposed when the method returns, so the error log in the catch still
    // carries the entity's identity; pushing it inside the try would lose it for a failed send.
    using var _ = LogIdentity.PushOneOff(props);
    try
    {
      // The cancellation token is not passed to the send, so cancelling the caller does not abort
      // a push already started. Every exception, cancellation included, lands in the catch below.
      await _hub.Clients.All.ReceiveActivity(activityEvent);
    }
    catch (Exception ex)
    {
      // Audit-write-must-not-propagate: log-only, no rethrow.
      _logger.LogError(ex, "Error broadcasting activity event for entity {EntityId}",
                       activityEvent.Entity.Id);
    }
  }
}
