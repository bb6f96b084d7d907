/*
 * Registers the shared host-settings endpoints for the bridge product on a route group, bound to
 * one settings file path. Reads need the UiAccess policy only when auth is enabled, and writes go
 * through an admin gate that returns an error result or null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selravo.Core.API.HostSettings;

namespace Selravo.Bridge.App;

/// <summary>
/// Mounts the shared host-settings endpoints under <c>/api/host/settings</c>.
/// Each product has its own host-settings type and file; the request surface
/// is identical.
/// </summary>
public static class HostSettingsAppEndpoints
{
    public static RouteGroupBuilder MapHostSettingsEndpoints(
        this RouteGroupBuilder group,
        string settingsFilePath,
        bool authEnabled)
    {
        group.MapHostSettingsEndpoints<HostSettings>(() => settingsFilePath, new HostSettingsEndpointOptions
        {
            ProductNoun          = "bridge",
            RoutePrefix          = "/host/settings",
            RequireAuthorization = false,
            ExcludeFromSwagger   = true,
            ConfigureReadAuthorization = route =>
            {
                if (authEnabled) route.RequireAuthorization("UiAccess");
            },
            WriteGate = (HttpContext ctx) => RequireAdmin(ctx, authEnabled),
        });
        return group;
    }

    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        // With auth disabled, every write passes the gate, just as reads get no policy.
        if (!authEnabled) return null;
        // Unauthenticated callers get 401 before the role check, so a missing login is never
        // reported as 403.
        if (ctx.User.Identity?.IsAuthenticated != true) return Results.Unauthorized();
        // Authenticated callers without the pulse:administrator role get 403.
        if (!ctx.User.IsInRole("pulse:administrator")) return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }
}
