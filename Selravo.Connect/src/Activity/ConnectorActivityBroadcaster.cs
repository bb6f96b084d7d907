/*
 * Pushes each activity event to every client connected to the connector hub under a log scope
 * naming the event's entity, and logs send failures instead of throwing them.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Connect.Hubs;
using Selravo.Core.Activity;
using Selravo.Core.Logging;

namespace Selravo.Connect.Activity;

// Connect identifies its processes by the connector instance ID.
internal sealed class ConnectorActivityBroadcaster(
  IHubContext<ConnectorHub> hub,
  ILogger<ConnectorActivityBroadcaster> logger) : IActivityBroadcaster
{
  private const string RECEIVE_ACTIVITY = "ReceiveActivity";

  public async Task BroadcastAsync(ActivityEvent activityEvent, CancellationToken cancellationToken = default)
  {
    // The one-off identity scope lasts until the method returns, so the error logged in the catch
    // block carries the entity's identity.
    using var _ = LogIdentity.PushOneOff(ConnectorLogProperties.Identity(activityEvent.Entity.Id, activityEvent.Entity.Name));
    try { await hub.Clients.All.SendAsync(RECEIVE_ACTIVITY, activityEvent, cancellationToken); }
    catch (Exception ex) { logger.LogError(ex, "Error broadcasting activity event for entity {EntityId}", activityEvent.Entity.Id); }
  }
}
