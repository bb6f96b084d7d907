using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Configuration;

namespace Selravo.Historian.App;

/// <summary>
/// Host-settings REST endpoints mounted on the Historian's route group. Exposes the shared
/// <see cref="HostSettingsEndpoints"/> over <see cref="HostSettings"/> under
/// <c>/host/settings</c>, with the settings file resolved from the configured settings
/// directory. Reads need the UI access policy, writes the administrator role (when auth is on).
/// </summary>
public static class HostSettingsAppEndpoints
{
    /// <summary>
    /// The group is returned so callers can keep chaining route configuration.
    /// </summary>
    public static RouteGroupBuilder MapHostSettingsEndpoints(RouteGroupBuilder group, IConfiguration configuration, bool authEnabled)
    {
        // The path is passed as a delegate, so it is re-resolved from configuration on each
        // request rather than fixed at mapping time.
        HostSettingsEndpoints.MapHostSettingsEndpoints<HostSettings>(
            group,
            () => ResolveSettingsFilePath(configuration),
            new HostSettingsEndpointOptions
            {
                ProductNoun = "historian",
                RoutePrefix = "/host/settings",
                // Enforced per-method via ConfigureReadAuthorization + WriteGate instead:
                // GET accepts any caller with UI access while writes demand the administrator role.
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
                ConfigureReadAuthorization = route => { if (authEnabled) route.RequireAuthorization("UiAccess"); },
                WriteGate = context => RequireAdmin(context, authEnabled),
            });
        return group;
    }

    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // <settings directory>/settings.config, with the base settings directory resolved
        // through SelravoPathResolver.
        var baseDirectory = Path.GetFullPath(SelravoPathResolver.Resolve(configuration.GetValue<string>("Settings"), "Historian", "Settings"));
        // The file name is fixed; only the directory comes from the "Settings" value, and a
        // relative one becomes absolute against the current directory.
        return Path.Combine(baseDirectory, "settings.config");
    }

    // Open when auth is off; otherwise 401 for anonymous callers and 403 for non-administrators.
    private static IResult? RequireAdmin(HttpContext context, bool authEnabled)
    {
        // Returning null lets the write go ahead. Any IResult ends the request with that response.
        if (!authEnabled)
            return null;
        // The authentication check comes before the role check, so anonymous callers get 401 and
        // not 403.
        if (context.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();
        if (!context.User.IsInRole("pulse:administrator"))
            return Results.StatusCode(403);
        return null;
    }
}
