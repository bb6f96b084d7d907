using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Selravo.Core.API.HostSettings;
using Selravo.Core.Auth;

namespace Selravo.Collector.App;

/// <summary>
/// Wires the shared <see cref="HostSettingsEndpoints"/> contract for the
/// Collector. Reads require UI access and writes require an administrator
/// when authentication is enabled.
/// </summary>
public static class HostSettingsAppEndpoints
{
    public static RouteGroupBuilder MapHostSettingsEndpoints(
        this RouteGroupBuilder group,
        IConfiguration configuration,
        bool authEnabled)
    {
        // Group-level authorization is off so reads and writes can be gated separately: reads by
        // the UiAccess policy, writes by the admin check in WriteGate.
        group.MapHostSettingsEndpoints<HostSettings>(
            () => CollectorEndpoints.ResolveSettingsFilePath(configuration),
            new HostSettingsEndpointOptions
            {
                ProductNoun = "collector",
                RoutePrefix = "/host/settings",
                RequireAuthorization = false,
                ExcludeFromSwagger = true,
                ConfigureReadAuthorization = route =>
                {
                    if (authEnabled)
                        route.RequireAuthorization("UiAccess");
                },
                WriteGate = ctx => RequireAdmin(ctx, authEnabled)
            });
        return group;
    }

    /// <summary>
    /// Returns null to let the write proceed; otherwise the response to send. Unauthenticated
    /// callers get 401, authenticated callers without the administrator role get 403.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        // With authentication disabled every write is allowed, matching reads having no policy.
        if (!authEnabled)
            return null;
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();
        if (!ctx.User.IsInRole("pulse:administrator"))
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        return null;
    }
}

/// <summary>
/// Identity provider connection settings carried in a request.
/// </summary>
public sealed record IdPConfigRequest(
    string? Host,
    uint? Port,
    bool? UseTls)
{
    /// <summary>400-message for an out-of-range port, or null when the port is
    /// absent/valid.</summary>
    public static string? PortError(uint? port) =>
        port is null or >= 1 and <= 65535 ? null : "Identity provider port must be between 1 and 65535.";
}

/// <summary>
/// ClientSecret defaults to the SecretUpdate default value, so omitting it yields default rather
/// than null.
/// </summary>
public sealed record AuthConfigRequest(
    ConnectionAuthMode? Mode = null,
    IdPConfigRequest? IdP = null,
    string? ClientId = null,
    SecretUpdate ClientSecret = default);

/// <summary>
/// Create-or-replace request for a historian target, identified by <see cref="Name"/>.
/// </summary>
public sealed record UpdateHistorianRequest(
    string? Name,
    string? Host,
    uint? Port,
    bool? UseTls,
    AuthConfigRequest? Auth,
    string? Description = null);
