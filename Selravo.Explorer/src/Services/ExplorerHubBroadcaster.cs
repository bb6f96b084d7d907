/*
 * Pushes each changed value to the hub clients in the group that AppHub.GetGroup derives from the
 * item, so only that group receives OnDataChanged for it.
 */
using Microsoft.AspNetCore.SignalR;
using Selravo.Explorer.Hubs;
using Selravo.Explorer.Shared;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Services;

internal sealed class ExplorerHubBroadcaster : IRealtimeDataBroadcaster
{
    private IHubContext<AppHub, IAppHubClient> _hubContext;

    public ExplorerHubBroadcaster(IHubContext<AppHub, IAppHubClient> hubContext)
    {
        _hubContext = hubContext;
    }

    public Task BroadcastAsync(ItemReference item, TVQ tvq, CancellationToken ct = default)
    {
        return _hubContext.Clients.Group(AppHub.GetGroup(item)).OnDataChanged(item, tvq);
    }
}
