/*
 * Maps three routes on the given group: GET and PUT /instance read and edit the Collector's name
 * and description, and GET /instance/configuration lists each entry of Rows with its shown value,
 * origin and editability. Handlers fetch CollectorInstanceIdentity from the request's services at
 * call time and answer 503 when it is not registered. When authEnabled is true all three routes
 * need the UiAccess policy, and the PUT handler also runs RequireAdmin. Both instance routes
 * answer with the same shape built by Project.
 */
using System;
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

namespace Selravo.Collector.App;

/// <summary>
/// Identity and configuration introspection for the Collector: read and edit
/// the instance's name and description, and view its effective configuration
/// with the source of each value.
/// </summary>
public static class InstanceInfoAppEndpoints
{
    /// <summary>
    /// Reported as Component in the instance details and passed to SelravoPathResolver as the
    /// component name when paths are resolved.
    /// </summary>
    private const string Component = "Collector";

    // Configuration rows surfaced on the Config page. Rows in the "Paths" group
    // are resolved to literals when unset.
    private static readonly (string Key, string Label, string Group)[] Rows =
    [
        ("Kestrel:Endpoints:Https:Url", "HTTPS", "Listeners"),
        ("Kestrel:Endpoints:Http:Url", "HTTP", "Listeners"),
        ("Pulse:Host", "Host", "Pulse"),
        ("Pulse:Port", "Port", "Pulse"),
        ("Pulse:UseTls", "Use TLS", "Pulse"),
        ("Pulse:Auth:Enabled", "Authentication", "Pulse"),
        ("Pulse:Auth:ClientId", "Auth client ID", "Pulse"),
        ("Pulse:Gage:Enabled", "Gage", "Pulse"),
        ("Pulse:Cert:Enabled", "Certificate sync", "Pulse"),
        ("Pulse:Cert:Install", "Install root CA", "Pulse"),
        ("Pulse:Cert:AutoNames", "Derive names", "Pulse"),
        ("Settings", "Settings", "Paths"),
        ("Config", "Config", "Paths"),
        ("Data", "Data", "Paths"),
        ("Logs", "Logs", "Paths"),
        ("Certificates", "Certificates", "Paths"),
        ("Plugins", "Plugins", "Paths"),
        ("Metrics", "Metrics", "Paths"),
    ];

    public static RouteGroupBuilder MapInstanceInfoEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var getInstance = group.MapGet("/instance", ([FromServices] IServiceProvider services) =>
        {
            var instance = services.GetService<CollectorInstanceIdentity>();
            return instance is null ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable) : Results.Ok(Project(instance));
        }).ExcludeFromDescription();

        var putInstance = group.MapPut("/instance", ([FromBody] InstanceDetailsEditDto edit,
                [FromServices] IServiceProvider services,
                HttpContext http) =>
        {
            // The role check runs before the identity lookup, so an unauthorised caller gets 401
            // or 403 even when the identity service is missing.
            var gate = RequireAdmin(http, authEnabled);
            if (gate is not null)
                return gate;

            var instance = services.GetService<CollectorInstanceIdentity>();
            if (instance is null)
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            // The response is projected after Save, so it reflects the values the identity holds
            // once the save call returns.
            instance.Save(edit.Name, edit.Description);
            return Results.Ok(Project(instance));
        }).ExcludeFromDescription();

        var getConfiguration = group.MapGet("/instance/configuration", ([FromServices] IConfiguration config) =>
        {
            // ProjectRow needs an IConfigurationRoot for origin resolution, so a plain
            // IConfiguration that is not a root gets 503 instead of a partial list.
            if (config is not IConfigurationRoot root)
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            // Computed once and passed to every row, so all origins are classified against the
            // same answer and it is echoed as StarterManaged.
            var starterChild = StarterContract.IsStarterChild();
            var dto = new InstanceConfigurationDto
            {
                StarterManaged = starterChild,
                Rows = Rows.Select(row => ProjectRow(root, row, starterChild)).ToList(),
            };
            return Results.Ok(dto);
        }).ExcludeFromDescription();

        // The policy goes on the three route builders rather than the group, so other routes on
        // the same group keep whatever rules the group has.
        if (authEnabled)
        {
            getInstance.RequireAuthorization("UiAccess");
            putInstance.RequireAuthorization("UiAccess");
            getConfiguration.RequireAuthorization("UiAccess");
        }

        return group;
    }

    private static InstanceDetailsDto Project(CollectorInstanceIdentity instance) =>
        new()
        {
            Name = instance.Name,
            Description = instance.Description,
            Component = Component,
            Serial = instance.Serial,
            Version = CollectorVersion.AssemblyBuild,
        };

    /// <summary>One configuration row: the effective value (paths resolved to
    /// literals when unset), origin classification, and editability.</summary>
    private static InstanceConfigurationRowDto ProjectRow(
        IConfigurationRoot root,
        (string Key, string Label, string Group) row,
        bool starterChild)
    {
        // Metrics has no configuration key of its own, so its origin is fixed as Derived instead
        // of being resolved.
        var origin = row.Key == "Metrics"
            ? new ConfigurationOrigin(ConfigurationOriginKind.Derived, "none")
            : ConfigurationOriginResolver.Resolve(root, row.Key, starterChild);
        var value = root[row.Key];

        // For Metrics the raw value read above is not used; the shown value is always derived from
        // Logs.
        string? shown;
        if (row.Key == "Metrics")
        {
            // Metrics is a child of the effective Logs root.
            var logs = SelravoPathResolver.Resolve(root["Logs"], Component, "Logs");
            shown = SelravoPathResolver.ResolveMetrics(logs);
        }
        else
        {
            // Only blank rows in the Paths group are resolved. For example, with Logs unset the
            // row shows the path the resolver returns for the Collector's Logs folder, while an
            // unset Pulse:Host stays blank.
            shown = string.IsNullOrWhiteSpace(value) && row.Group == "Paths"
                ? SelravoPathResolver.Resolve(value, Component, row.Key)
                : value;
        }

        // Blank results become null, so the client sees no value instead of an empty string;
        // Origin is sent as the enum member's name.
        return new InstanceConfigurationRowDto
        {
            Key = row.Key,
            Label = row.Label,
            Group = row.Group,
            Value = string.IsNullOrWhiteSpace(shown) ? null : shown,
            Origin = origin.Kind.ToString(),
            Editable = origin.Editable,
        };
    }

    /// <summary>
    /// Returns null to let the request go on. It returns 401 when the caller is not signed in and
    /// 403 when they are signed in without the pulse:administrator role. With auth disabled, every
    /// caller passes.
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
