/*
 * Typed hub with no server methods; entries reach clients through its hub context.
 */
using Microsoft.AspNetCore.SignalR;

namespace Selravo.Core.Logging.Streaming;

public sealed class SelravoLogHub : Hub<ISelravoLogHubClient>
{
    public const string SelravoLogHubRoute = "/app/logs/stream";
}
