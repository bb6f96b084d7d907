using Selravo.Core.API.HostSettings;
using Selravo.Pulse.Auth;

namespace Selravo.Pulse.App;

/// <summary>
/// Host-settings endpoint group. Prepares a <see cref="HostSettingsEndpointOptions"/> value and
/// delegates to <see cref="HostSettingsEndpoints"/>. Reads are gated on <c>UiAdministratorAccess</c>;
/// writes require the <c>pulse:administrator</c> role when auth is enabled and reject bearer tokens.
/// The group is excluded from the OpenAPI document.
/// </summary>
public static class HostSettingsAppEndpoints
{
    public static RouteGroupBuilder MapHostSettingsEndpoints(
        this RouteGroupBuilder group,
        IConfiguration configuration)
    {
        // Group-level authorization is off so reads and writes can be gated separately below.
        HostSettingsEndpoints.MapHostSettingsEndpoints<HostSettings>(
            group,
            resolveSettingsFilePath: () => PulseEndpoints.ResolveSettingsFilePath(configuration),
            options: new HostSettingsEndpointOptions
            {
                ProductNoun = "pulse",
                RoutePrefix = "/host/settings",
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
                ConfigureReadAuthorization = route => route.RequireAuthorization("UiAdministratorAccess"),
                WriteGate = ctx => RequireAdmin(ctx, configuration),
            });
        return group;
    }

    /// <summary>
    /// Returns null to allow the write, or the result to send instead.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, IConfiguration configuration)
    {
        // With auth disabled every write passes.
        if (!configuration.IsAuthEnabled())
            return null;
        // Bearer tokens are rejected even when valid, so writes need a signed-in session.
        if (ctx.Request.CarriesBearerToken())
            return Results.Unauthorized();
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();
        // Signed-in but not an administrator gives 403, not 401.
        if (!ctx.User.IsInRole("pulse:administrator"))
            return Results.StatusCode(403);
        return null;
    }
}
