/*
 * Declares the SignalR hub with no client-callable methods; the server pushes through
 * BridgeHubService.
 */
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Bridge.Hubs;

public sealed class BridgeHub : Hub
{
}
