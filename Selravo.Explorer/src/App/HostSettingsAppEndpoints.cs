namespace Selravo.Explorer.App;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.HostSettings;
using Selravo.Explorer.Endpoints;

/// <summary>
/// Settings → Host consumes only the shared Core host-settings surface. Persistence stays
/// product-owned (<c>HostSettings</c> in this project); routes and gates stay shared.
/// </summary>
public static class HostSettingsAppEndpoints
{
    /// <summary>
    /// Maps <c>/host/settings</c> onto the given group. Reads attach the SPA's
    /// <c>UiAccess</c> policy; writes require administrator (pre-auth installs stay editable).
    /// </summary>
    public static RouteGroupBuilder MapHostSettingsEndpoints(
        this RouteGroupBuilder group, IConfiguration configuration, bool authEnabled)
    {
        // RequireAuthorization stays false so the read and write gates below decide access, which
        // lets pre-auth installs work.
        group.MapHostSettingsEndpoints<HostSettings>(
            () => ExplorerEndpoints.ResolveSettingsFilePath(configuration),
            new HostSettingsEndpointOptions
            {
                ProductNoun = "explorer",
                RoutePrefix = "/host/settings",
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
                ConfigureReadAuthorization = route =>
                {
                    // Reads only need UiAccess when auth is on; otherwise they are open.
                    if (authEnabled)
                        route.RequireAuthorization("UiAccess");
                },
                WriteGate = ctx => RequireAdmin(ctx, authEnabled),
            });

        return group;
    }

    /// <summary>
    /// A null result lets the write proceed. Auth off lets every write through, an anonymous caller
    /// gets 401, and a signed-in caller without the role gets 403.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled)
            return null;
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();
        if (!ctx.User.IsInRole("pulse:administrator"))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }
}
