using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.Logging.Streaming;

namespace Selravo.Pulse.App;

/// <summary>
/// Maps the live log hub and the log-history endpoint, both restricted to administrators.
/// </summary>
public static class AppLogStreamExtensions
{
    /// <summary>
    /// Route for the SignalR log hub.
    /// </summary>
    public const string LogHubRoute = "/app/logs/stream";

    /// <summary>
    /// Route for the plain JSON log-history endpoint mapped by `MapSelravoLogs`.
    /// </summary>
    public const string LogHistoryRoute = "/app/logs";

    public static IEndpointRouteBuilder MapPulseLogStream(this IEndpointRouteBuilder builder)
    {
        // The hub and the history route are separate paths, so each needs its own authorization
        // policy.
        builder.MapHub<SelravoLogHub>(LogHubRoute)
            .RequireAuthorization("UiAdministratorAccess");

        builder.MapSelravoLogs(LogHistoryRoute)
            .RequireAuthorization("UiAdministratorAccess");

        return builder;
    }
}
