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

namespace Selravo.Pulse.App;

/// <summary>
///     Instance identity + configuration read models: GET/PUT /instance, GET /instance/configuration. The
///     authority is resolved as the concrete <see cref="IPulse"/> object from the request services. The PUT and
///     /configuration are admin-gated.
/// </summary>
public static class InstanceInfoAppEndpoints
{
    private const string Component = "Pulse";

    /// <summary>
    /// Matched by key rather than listed in the catalog order, so the issuer row bypasses the
    /// origin resolver and carries a DerivedFrom callout instead.
    /// </summary>
    private const string IssuerRowKey = "Auth:Issuer";

    // The single ordered catalog: one iteration projects every configured row and derives the origin
    // (OriginResolver) plus the provenance callouts.
    private static readonly (string Key, string Label, string Group)[] Rows =
    [
        ("Kestrel:Endpoints:Https:Url", "HTTPS", "Listeners"),
        ("Kestrel:Endpoints:Http:Url", "HTTP", "Listeners"),
        ("Auth:Enabled", "Enabled", "Auth"),
        ("Auth:Issuer", "Issuer", "Auth"),
        ("Auth:PublicAddress", "Public address", "Auth"),
        ("Gage:Enabled", "Enabled", "Gage"),
        ("Cert:Enabled", "Enabled", "Certificates"),
        ("Cert:Install", "Install root CA", "Certificates"),
        ("Cert:AutoNames", "Derive names", "Certificates"),
        ("Consent:Telemetry", "Enabled", "Telemetry"),
        ("Settings", "Settings", "Paths"),
        ("Data", "Data", "Paths"),
        ("Logs", "Logs", "Paths"),
        ("Certificates", "Certificates", "Paths"),
        ("Metrics", "Metrics", "Paths")
    ];

    /// <summary>
    ///     Registers the singular instance endpoints (detail/edit and configuration) on
    ///     <paramref name="group" />. They resolve the concrete <see cref="IPulse" /> instance from DI in the
    ///     handlers. Authorization is required only when Auth.Enabled=true.
    /// </summary>
    public static RouteGroupBuilder MapInstanceInfoEndpoints(RouteGroupBuilder group, IConfiguration configuration)
    {
        return MapInstanceInfoEndpoints(group, Auth.AuthExtensions.IsAuthEnabled(configuration));
    }

    /// <summary>Bool-seam overload for registration tests that drive a Pulse component in isolation.</summary>
    public static RouteGroupBuilder MapInstanceInfoEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var get = group.MapGet("/instance", ([FromServices] IServiceProvider services) =>
        {
            var pulse = services.GetService<IPulse>();

            // A missing IPulse means the instance is not up yet, so the caller gets 503 rather
            // than an empty detail body.
            return pulse is null ? Results.StatusCode(StatusCodes.Status503ServiceUnavailable) : Results.Ok(Project(pulse));
        }).ExcludeFromDescription();

        var put = group.MapPut("/instance",
            ([FromBody] InstanceDetailsEditDto edit, [FromServices] IServiceProvider services, HttpContext http) =>
            {
                // The admin check runs before resolving the instance, so a non-administrator gets
                // 401 or 403 even while the service would answer 503.
                var denial = RequireAdmin(http, authEnabled);
                if (denial is not null)
                {
                    return denial;
                }

                var pulse = services.GetService<IPulse>();
                if (pulse is null)
                {
                    return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }

                // The response is projected after saving, so it reflects whatever
                // SaveInstanceDetails actually stored.
                pulse.SaveInstanceDetails(edit.Name, edit.Description);

                return Results.Ok(Project(pulse));
            }).ExcludeFromDescription();

        var config = group.MapGet("/instance/configuration", ([FromServices] IConfiguration config) =>
        {
            // Origins can only be traced through the provider list of a configuration root; any
            // other IConfiguration is answered with 503.
            if (config is not IConfigurationRoot root)
            {
                return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
            }

            var starterChild = StarterContract.IsStarterChild();

            var dto = new InstanceConfigurationDto
            {
                StarterManaged = starterChild,
                Rows = [.. Rows.Select(row => ProjectRow(root, row, starterChild))]
            };

            return Results.Ok(dto);
        }).ExcludeFromDescription();

        // The policies are attached only when auth is on. PUT needs just UiAccess at the route
        // level, and the administrator role is enforced inside the handler by RequireAdmin.
        if (authEnabled)
        {
            _ = get.RequireAuthorization("UiAccess");
            _ = put.RequireAuthorization("UiAccess");
            _ = config.RequireAuthorization("UiAdministratorAccess");
        }

        return group;
    }

    private static InstanceDetailsDto Project(IPulse instance)
    {
        return new InstanceDetailsDto
        {
            Name = instance.Name,
            Description = instance.Description,
            Component = Component,
            Serial = instance.Serial,
            Version = PulseVersion.AssemblyBuild
        };
    }

    /// <summary>
    ///     Projects one configuration row: the derived/explicit origin from the Core resolver plus the provenance
    ///     callouts. Metrics is derived from the Logs path; Auth:Issuer shows the effective issuer and whether it
    ///     came from the public address or HTTPS.
    /// </summary>
    private static InstanceConfigurationRowDto ProjectRow(
        IConfigurationRoot root, (string Key, string Label, string Group) row, bool starterChild)
    {
        // Metrics and the issuer are computed values with no single configuration source, so they
        // report origin Derived and take Editable from that fixed origin instead of asking the
        // resolver.
        var origin = row.Key is "Metrics" or IssuerRowKey
            ? new ConfigurationOrigin(ConfigurationOriginKind.Derived, "none")
            : ConfigurationOriginResolver.Resolve(root, row.Key, starterChild);

        var path = root[row.Key];
        string? value;
        string? derived = null;

        if (row.Key == "Metrics")
        {
            // Metrics follows the resolved Logs directory, so an unset Logs key still yields a
            // Metrics path under the component's default logs location.
            value = SelravoPathResolver.ResolveMetrics(SelravoPathResolver.Resolve(root["Logs"], Component, "Logs"));
        }
        else if (row.Key == IssuerRowKey)
        {
            var issuer = PulseIssuer.Resolve(root);
            value = issuer.Issuer;
            // Any source other than PublicAddress is reported as HTTPS; a new PulseIssuerSource
            // value would silently show as HTTPS here.
            derived = issuer.Source == PulseIssuerSource.PublicAddress ? "Public address" : "HTTPS";
        }
        else
        {
            // Only rows in the Paths group get a default filled in when blank; a blank listener or
            // flag stays blank and is then sent as null.
            value = string.IsNullOrWhiteSpace(path) && row.Group == "Paths"
                ? SelravoPathResolver.Resolve(path, Component, row.Key)
                : path;
        }

        return new InstanceConfigurationRowDto
        {
            Key = row.Key,
            Label = row.Label,
            Group = row.Group,
            Value = string.IsNullOrWhiteSpace(value) ? null : value,
            Origin = origin.Kind.ToString(),
            DerivedFrom = derived,
            Editable = origin.Editable
        };
    }

    /// <summary>
    ///     Admin gate when Auth.Enabled=true: 401 for anonymous, 403 for non-administrators. Bypassed when auth is
    ///     off. Returns null when the caller may proceed.
    /// </summary>
    private static IResult? RequireAdmin(HttpContext ctx, bool authEnabled)
    {
        if (!authEnabled)
        {
            return null;
        }

        // A null Identity counts as unauthenticated, so it gets 401 and not 403.
        if (ctx.User.Identity?.IsAuthenticated != true)
        {
            return Results.Unauthorized();
        }

        return ctx.User.IsInRole("pulse:administrator") ? null : Results.StatusCode(StatusCodes.Status403Forbidden);
    }
}
