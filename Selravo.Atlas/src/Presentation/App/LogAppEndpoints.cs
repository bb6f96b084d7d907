using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Atlas.Auth;
using Selravo.Core.Logging.Streaming;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// The live-logs endpoints for the served application.
/// </summary>
/// <remarks>
/// The endpoints are excluded from the OpenAPI description. When authentication
/// is enabled they require the UI access policy; otherwise they are anonymous.
/// </remarks>
public static class LogAppEndpoints
{
    public const string AppLogsRoute = "/app/logs";

    /// <summary>
    /// Map the log endpoints for the served application.
    /// </summary>
    public static IEndpointRouteBuilder MapAppLogEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        // The auth setting is read once, when the endpoints are mapped, so changing it later needs
        // the endpoints mapped again.
        var authEnabled = AuthExtensions.IsAuthEnabled(configuration);

        // The logs endpoint is left out of the OpenAPI description whether or not auth is on.
        var logs = app.MapSelravoLogs(AppLogsRoute)
            .ExcludeFromDescription();

        // With auth on, callers need the "UiAccess" policy; with it off, the endpoint is open to
        // anyone.
        if (authEnabled)
            logs.RequireAuthorization("UiAccess");
        else
            logs.AllowAnonymous();

        return app;
    }
}
