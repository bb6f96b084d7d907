using System;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Atlas.Auth;
using Selravo.Atlas.Infrastructure.Licensing;
using Selravo.Core.Configuration;
using Selravo.Core.Licensing;
using Selravo.Core.Host;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Selravo.Atlas.Presentation.App;

/// <summary>
/// Instance identity in the unified <c>/app</c> API: the per-deployment serial and
/// version, plus the GET/PUT pair behind the License page's Details block
/// (see <see cref="AtlasInstance"/>), and a read-only configuration overview.
///
/// Both identity DTOs live in <c>Selravo.Core.Licensing</c>. The PUT is Admin-gated via
/// <see cref="AppAuthGate.RequireAdmin(HttpContext, bool)"/>.
/// </summary>
public static class InstanceInfoAppEndpoints
{
    private const string Component = "Atlas";

    /// <summary>Map the instance-information endpoints onto the app's endpoint group.</summary>
    public static RouteGroupBuilder MapInstanceInfoEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var get = group.MapGet("/instance", ([FromServices] IServiceProvider services) =>
        {
            // An unregistered AtlasInstance yields 503, not an exception, so the page can show
            // that the instance is unavailable.
            var instance = services.GetService<AtlasInstance>();
            return instance is not null
                ? Results.Ok(Project(instance))
                : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        }).ExcludeFromDescription();

        var put = group.MapPut("/instance", ([FromBody] InstanceDetailsEditDto edit, [FromServices] IServiceProvider services, HttpContext http) =>
        {
            // The Admin check runs before the instance lookup, so a non-admin gets the gate's
            // result even when no instance is registered.
            var gate = AppAuthGate.RequireAdmin(http, authEnabled);
            if (gate is not null) return gate;

            var instance = services.GetService<AtlasInstance>();
            if (instance is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            instance.Save(edit.Name, edit.Description);
            return Results.Ok(Project(instance));
        }).ExcludeFromDescription();

        // Configuration read model: resolved values + origin badges.
        // Read-only — see Selravo.Core.Configuration.ConfigurationOrigin.
        var configuration = group.MapGet("/instance/configuration", ([FromServices] IConfiguration config) =>
        {
            // Origin resolution needs the provider chain on IConfigurationRoot. Any other
            // IConfiguration gets 503 instead of rows without origins.
            if (config is not IConfigurationRoot root) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

            // Whether the process is a starter child is checked on each request and passed to
            // every row's origin resolution.
            var starterChild = StarterContract.IsStarterChild();
            var dto = new InstanceConfigurationDto { StarterManaged = starterChild };
            // Rows are built in the order of the Rows array, so reordering the array changes the
            // order shown on the page.
            dto.Rows = Rows.Select(r => Project(root, r, starterChild)).ToList();
            return Results.Ok(dto);
        }).ExcludeFromDescription();

        // When auth is disabled, leave the endpoints unauthenticated.
        if (authEnabled)
        {
            // The PUT also needs UiAccess here, on top of the Admin gate in its handler.
            get.RequireAuthorization("UiAccess");
            put.RequireAuthorization("UiAccess");
            configuration.RequireAuthorization("UiAccess");
        }

        return group;
    }

    /// <summary>Map the instance-information endpoints under a new <c>/app</c> group.</summary>
    public static IEndpointRouteBuilder MapAppInstanceInfoEndpoints(
        this IEndpointRouteBuilder app,
        IConfiguration configuration)
    {
        var authEnabled = configuration.IsAuthEnabled();
        MapInstanceInfoEndpoints(app.MapGroup("/app"), authEnabled);
        return app;
    }

    /// <summary>Row order and labels for the configuration read model.</summary>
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
        ("Metrics", "Metrics", "Paths"),
    ];

    /// <summary>Build one configuration row from the raw config root.</summary>
    private static InstanceConfigurationRowDto Project(
        IConfigurationRoot root,
        (string Key, string Label, string Group) row,
        bool starterChild)
    {
        // Metrics has no configuration key of its own. It is always reported as a computed
        // default, and the origin resolver is never asked about it.
        var origin = row.Key == "Metrics"
            ? new ConfigurationOrigin(ConfigurationOriginKind.Derived, "none")
            : ConfigurationOriginResolver.Resolve(root, row.Key, starterChild);

        var raw = root[row.Key];
        string? computedDefault = null;
        string? display;
        if (row.Key == "Metrics")
        {
            // metrics resolves under the Logs namespace.
            var logs = SelravoPathResolver.Resolve(root["Logs"], Component, "Logs");
            computedDefault = SelravoPathResolver.ResolveMetrics(logs);
            display = computedDefault;
        }
        else
        {
            // Only blank path rows are replaced with the resolver's default. Blank non-path rows
            // stay blank and become null below.
            display = string.IsNullOrWhiteSpace(raw) && row.Group == "Paths"
                ? SelravoPathResolver.Resolve(raw, Component, row.Key)
                : raw;
        }

        return new InstanceConfigurationRowDto
        {
            Key = row.Key,
            Label = row.Label,
            Group = row.Group,
            Value = string.IsNullOrWhiteSpace(display) ? null : display,
            Origin = origin.Kind.ToString(),
            Editable = origin.Editable,
        };
    }

    /// <summary>Project the loaded instance identity into the wire DTO.</summary>
    private static InstanceDetailsDto Project(AtlasInstance instance) =>
        new()
        {
            Name = instance.Name,
            Description = instance.Description,
            Component = Component,
            Serial = instance.Serial,
            Version = AtlasVersion.AssemblyBuild,
        };

}
