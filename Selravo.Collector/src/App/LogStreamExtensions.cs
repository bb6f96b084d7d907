/*
 * Maps the Collector's live log hub and its log history endpoint, and gives both routes the same
 * access rule: the UiAccess policy when authentication is enabled, otherwise explicit anonymous
 * access.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.Logging.Streaming;

namespace Selravo.Collector.App;

public static class LogStreamExtensions
{
    public const string LogHubRoute = "/app/logs/stream";

    public const string LogHistoryRoute = "/app/logs";

    public static IEndpointRouteBuilder MapCollectorLogStream(
        this IEndpointRouteBuilder builder,
        IConfiguration configuration)
    {
        var hub= builder.MapHub<SelravoLogHub>(LogHubRoute);
        var history = builder.MapSelravoLogs(LogHistoryRoute)
            .ExcludeFromDescription();
        // The setting is read once, at mapping time, so both routes keep the rule chosen here.
        if (Selravo.Collector.Auth.AuthExtensions.IsAuthEnabled(configuration))
        {
            hub.RequireAuthorization("UiAccess");
            history.RequireAuthorization("UiAccess");
        }
        else
        {
            hub.AllowAnonymous();
            history.AllowAnonymous();
        }
        return builder;
    }
}
