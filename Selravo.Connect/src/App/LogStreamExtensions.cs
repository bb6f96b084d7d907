/*
 * Registers the live log hub and the log history route for the UI. Both are bound to the same
 * access rule, which is read from configuration at mapping time.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Connect.Auth;
using Selravo.Core.Logging.Streaming;

namespace Selravo.Connect.App;

public static class LogStreamExtensions
{
    public const string LogHubRoute = "/app/logs/stream";
    public const string LogHistoryRoute = "/app/logs";

    public static IEndpointRouteBuilder MapConnectorLogStream(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        // Only the history route is hidden from API descriptions; the hub mapping is returned as
        // is.
        var hub = builder.MapHub<SelravoLogHub>(LogHubRoute);
        var history = builder.MapSelravoLogs(LogHistoryRoute).ExcludeFromDescription();

        // With auth off, both routes are explicitly opened to anonymous callers, not just left
        // without a policy.
        if (AuthExtensions.IsAuthEnabled(configuration))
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
