using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Selravo.Core.Activity;
using Selravo.Starter.Hubs;

namespace Selravo.Starter.Activity;

/// <summary>
/// Pushes each recorded activity event to the dashboard clients on the <see cref="UiHub"/>.
/// </summary>
internal sealed class StarterActivityBroadcaster(
    IHubContext<UiHub, IUiHubClient> hub,
    ILogger<StarterActivityBroadcaster> logger) : IActivityBroadcaster
{
    /// <summary>
    /// Failures are logged and swallowed, so a failed push never fails the activity that raised it.
    /// </summary>
    public async Task BroadcastAsync(ActivityEvent activityEvent, CancellationToken cancellationToken = default)
    {
        try { await hub.Clients.All.ReceiveActivity(activityEvent); }
        catch (Exception ex) { logger.LogError(ex, "Error broadcasting activity event for service {ServiceId}", activityEvent.Entity.Id); }
    }
}
