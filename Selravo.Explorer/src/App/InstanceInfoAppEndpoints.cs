/*
 * Serves the running instance's identity, read and update, and a read-only table of its effective
 * configuration on the group it is given. The identity handlers resolve ExplorerInstance from the
 * request services on every call, answer 503 when it is not registered, and project it without its
 * id. The configuration handler walks the static Rows table in order and resolves each key's value
 * and origin from the configuration root. Authorization policies are attached to the three route
 * builders after mapping, and the update handler also checks the administrator role itself.
 */
namespace Selravo.Explorer.App;

using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Licensing;
using Selravo.Explorer.Services;

/// <summary>
/// App-host endpoints for the running instance's <see cref="InstanceDetailsDto">identity</see>: its
/// operator-assigned name and description, plus a read-only view of its effective configuration.
/// </summary>
public static class InstanceInfoAppEndpoints
{
    // Constant display identity for the running instance.
    private const string Component = "Explorer";

    // The id is deliberately excluded from the payload projection.
    static InstanceDetailsDto Project(ExplorerInstance instance) => new()
    {
        Name = instance.Name,
        Description = instance.Description,
        Component = Component,
        Serial = instance.Serial,
        Version = ExplorerVersion.AssemblyBuild,
    };

    // One row of the per-instance configuration page. Each entry resolves one effective
    // value from the IConfigurationRoot and pairs it with a display label and group.
    private static readonly (string Key, string Label, string Group)[] Rows =
    [
        // Listeners
        ("Kestrel:Endpoints:Https:Url", "HTTPS", "Listeners"),
        ("Kestrel:Endpoints:Http:Url", "HTTP", "Listeners"),

        // Pulse
        ("Pulse:Host", "Host", "Pulse"),
        ("Pulse:Port", "Port", "Pulse"),
        ("Pulse:UseTls", "Use TLS", "Pulse"),
        ("Pulse:Auth:Enabled", "Authentication", "Pulse"),
        ("Pulse:Auth:ClientId", "Auth client ID", "Pulse"),
        ("Pulse:Gage:Enabled", "Gage", "Pulse"),
        ("Pulse:Cert:Enabled", "Certificate sync", "Pulse"),
        ("Pulse:Cert:Install", "Install root CA", "Pulse"),
        ("Pulse:Cert:AutoNames", "Derive names", "Pulse"),

        // Paths
        ("Settings", "Settings", "Paths"),
        ("Config", "Config", "Paths"),
        ("Data", "Data", "Paths"),
        ("Logs", "Logs", "Paths"),
        ("Certificates", "Certificates", "Paths"),
        ("Metrics", "Metrics", "Paths"),
    ];

    /// <summary>
    /// Maps GET/PUT <c>/instance</c> (identity) and GET <c>/instance/configuration</c> onto the
    /// parent group. When auth is enabled every route requires the <c>UiAccess</c> policy;
    /// writes additionally require administrator.
    /// </summary>
    public static RouteGroupBuilder MapInstanceInfoEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        // GetService returns null instead of throwing, so a missing registration yields 503 rather
        // than an exception.
        var read = group.MapGet("/instance", ([FromServices] IServiceProvider services) =>
        {
            var instance = services.GetService<ExplorerInstance>();
            return instance is null ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable) : Results.Ok(Project(instance));
        }).ExcludeFromDescription();

        var write = group.MapPut("/instance", ([FromBody] InstanceDetailsEditDto edit,
            [FromServices] IServiceProvider services, HttpContext http) =>
        {
            // Checked before the instance lookup, so denied callers get their 401 or 403 even when
            // the instance is unavailable.
            if (RequireAdmin(http, authEnabled) is { } denied)
                return denied;
            var instance = services.GetService<ExplorerInstance>();
            if (instance is null)
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            // The response is projected from the same instance after Save, so it shows what the
            // instance now holds.
            instance.Save(edit.Name, edit.Description);
            return Results.Ok(Project(instance));
        }).ExcludeFromDescription();

        var configuration = group.MapGet("/instance/configuration", ([FromServices] IConfiguration config) =>
        {
            // Origin resolution and the row values read through the root, so any other
            // IConfiguration yields 503.
            if (config is not IConfigurationRoot root)
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            // Evaluated once per request and passed to every row, so all origins are judged
            // against the same starter state.
            var starterChild = StarterContract.IsStarterChild();
            var payload = new InstanceConfigurationDto
            {
                StarterManaged = starterChild,
                Rows = [.. Rows.Select(row => ProjectRow(root, row, starterChild))],
            };
            return Results.Ok(payload);
        }).ExcludeFromDescription();

        // The route handles are kept so policies can be added here; when auth is off no policy is
        // attached and the routes are open.
        if (authEnabled)
        {
            read.RequireAuthorization("UiAccess");
            write.RequireAuthorization("UiAccess");
            configuration.RequireAuthorization("UiAccess");
        }

        return group;
    }

    private static InstanceConfigurationRowDto ProjectRow(
        IConfigurationRoot root, (string Key, string Label, string Group) row, bool starterChild)
    {
        // Metrics has no configuration key, so its origin is fixed as Derived instead of being
        // looked up.
        var liveOrigin = row.Key == "Metrics"
            ? new ConfigurationOrigin(ConfigurationOriginKind.Derived, "none")
            : ConfigurationOriginResolver.Resolve(root, row.Key, starterChild);
        var value = root[row.Key];
        // Metrics has no config value; its effective location is derived from the resolved Logs directory.
        if (row.Key == "Metrics")
        {
            // Resolves the Logs directory first, with the same default an unset Logs row would
            // get, then derives the metrics location from it.
            value = SelravoPathResolver.ResolveMetrics(
                SelravoPathResolver.Resolve(root["Logs"], Component, "Logs"));
        }
        else if (string.IsNullOrWhiteSpace(value) && row.Group == "Paths")
        {
            // Only blank Paths rows get a default location; a blank Pulse or Listeners row stays
            // blank and is reported as null. For example, an unset Data key resolves through
            // SelravoPathResolver with component Explorer and name Data.
            value = SelravoPathResolver.Resolve(value, Component, row.Key);
        }
        // Whitespace-only values are sent as null, and the origin kind as its enum name.
        return new InstanceConfigurationRowDto
        {
            Key = row.Key,
            Label = row.Label,
            Group = row.Group,
            Value = string.IsNullOrWhiteSpace(value) ? null : value,
            Origin = liveOrigin.Kind.ToString(),
            Editable = liveOrigin.Editable,
        };
    }

    /// <summary>
    /// Null means allowed. With auth off every caller passes; otherwise the check returns 401
    /// without an authenticated identity and 403 without pulse:administrator.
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
