/*
 * Maps the connector's host settings routes under "/host/settings" by handing a shared generic
 * mapper the settings file path resolver and the access rules. Route-level authorization is turned
 * off, so reads get the "UiAccess" policy only through the callback when auth is enabled, and
 * writes pass through RequireAdmin.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.HostSettings;

namespace Selravo.Connect.App;

public static class HostSettingsAppEndpoints
{
    public static RouteGroupBuilder MapHostSettingsEndpoints(this RouteGroupBuilder group, IConfiguration configuration, bool authEnabled)
    {
        HostSettingsEndpoints.MapHostSettingsEndpoints<HostSettings>(
            group,
            () => ConnectorEndpoints.ResolveSettingsFilePath(configuration),
            new HostSettingsEndpointOptions
            {
                ProductNoun = "connector",
                RoutePrefix = "/host/settings",
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
                ConfigureReadAuthorization = route =>
                {
                    if (authEnabled)
                    {
                        route.RequireAuthorization("UiAccess");
                    }
                },
                WriteGate = ctx => RequireAdmin(ctx, authEnabled),
            });
        return group;
    }

    /// <summary>
    /// Returns null to let a write proceed. With auth disabled every write passes; otherwise an
    /// unauthenticated caller gets 401 and an authenticated one without the "pulse:administrator"
    /// role gets 403.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled)
        {
            return null;
        }
        if (ctx.User.Identity?.IsAuthenticated != true)
        {
            return Results.Unauthorized();
        }
        if (!ctx.User.IsInRole("pulse:administrator"))
        {
            return Results.StatusCode(403);
        }
        return null;
    }
}
