using Microsoft.AspNetCore.SignalR;

namespace Selravo.Starter.Hubs;

/// <summary>
/// The dashboard hub at <see cref="HubRoutes.App"/>: the server pushes stack snapshots, config
/// changes and activity to connected clients.
/// </summary>
public sealed class UiHub : Hub<IUiHubClient>
{
}
