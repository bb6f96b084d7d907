/*
 * Empty SignalR hub whose context the broadcaster uses to push to clients.
 */
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Connect.Hubs;

public sealed class ConnectorHub : Hub
{
}
