/*
 * Serves the instance page: reading and renaming the connector instance, and a read-only table of
 * selected configuration keys. The table shows each key's value and where it came from. Each
 * handler resolves its service per request and answers 503 when it is missing rather than failing.
 * Edits require the admin role through RequireAdmin. All three routes are hidden from API
 * descriptions and get the "UiAccess" policy only when auth is enabled. Rows drives the
 * configuration table, and ProjectRow turns each row into a value plus an origin.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Configuration;
using Selravo.Core.Host;
using Selravo.Core.Licensing;

namespace Selravo.Connect.App;

public static class InstanceInfoAppEndpoints
{
    private const string Component = ConnectorNames.Component;

    /// <summary>
    /// Fixed order and grouping of the configuration table. Key is the configuration path read from
    /// the root, Label is the display text and Group is the section. Keys in the "Paths" group get
    /// a resolved default when unset.
    /// </summary>
    private static readonly (string Key, string Label, string Group)[] Rows =
    {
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
    };

    public static RouteGroupBuilder MapInstanceInfoEndpoints(RouteGroupBuilder group, bool authEnabled)
    {
        var getInstance = group.MapGet("/instance", ([FromServices] IServiceProvider services) =>
        {
            // The instance is looked up optionally, so a host without it registered answers 503
            // instead of throwing.
            var instance = services.GetService<ConnectorInstance>();
            if (instance != null)
            {
                return Results.Ok(Project(instance));
            }
            return Results.StatusCode(503);
        }).ExcludeFromDescription();

        var putInstance = group.MapPut("/instance", ([FromBody] InstanceDetailsEditDto edit, [FromServices] IServiceProvider services, HttpContext http) =>
        {
            // The admin check runs before the instance lookup, so an unauthorised caller gets 401
            // or 403 even when the instance is unavailable.
            var denied = RequireAdmin(http, authEnabled);
            if (denied != null)
            {
                return denied;
            }
            var instance = services.GetService<ConnectorInstance>();
            if (instance == null)
            {
                return Results.StatusCode(503);
            }
            instance.Save(edit.Name, edit.Description);
            // The response is built from the instance after Save, so it reflects the stored name
            // and description.
            return Results.Ok(Project(instance));
        }).ExcludeFromDescription();

        var getConfiguration = group.MapGet("/instance/configuration", ([FromServices] IConfiguration config) =>
        {
            // Origin resolution needs the configuration root and its providers, so a plain
            // IConfiguration yields 503.
            if (config is not IConfigurationRoot root)
            {
                return Results.StatusCode(503);
            }
            // Computed once per request and passed to every row, because it affects how origins
            // are resolved and is also reported to the client.
            var starterChild = StarterContract.IsStarterChild();
            var result = new InstanceConfigurationDto
            {
                StarterManaged = starterChild,
                Rows = [.. Rows.Select(row => ProjectRow(root, row, starterChild))],
            };
            return Results.Ok(result);
        }).ExcludeFromDescription();

        if (authEnabled)
        {
            getInstance.RequireAuthorization("UiAccess");
            putInstance.RequireAuthorization("UiAccess");
            getConfiguration.RequireAuthorization("UiAccess");
        }
        return group;
    }

    private static InstanceDetailsDto Project(ConnectorInstance instance)
    {
        return new InstanceDetailsDto
        {
            Name = instance.Name,
            Description = instance.Description,
            Component = ConnectorNames.Product,
            Serial = instance.Serial,
            Version = ConnectorVersion.AssemblyBuild,
        };
    }

    private static InstanceConfigurationRowDto ProjectRow(IConfigurationRoot root, (string Key, string Label, string Group) row, bool starterChild)
    {
        // Metrics has no configuration key of its own, so its origin is fixed as Derived with
        // "none" instead of being looked up. Every other row asks the resolver, which also decides
        // Editable.
        var origin = row.Key == "Metrics"
            ? new ConfigurationOrigin(ConfigurationOriginKind.Derived, "none")
            : ConfigurationOriginResolver.Resolve(root, row.Key, starterChild);
        var raw = root[row.Key];
        string? value;
        if (row.Key == "Metrics")
        {
            // The metrics path always derives from the Logs setting. For example, if Logs is
            // unset, the resolver first produces the default Logs path for the Connector
            // component, and ResolveMetrics builds on that.
            value = SelravoPathResolver.ResolveMetrics(SelravoPathResolver.Resolve(root["Logs"], Component, "Logs"));
        }
        else
        {
            // Only blank entries in the Paths group are replaced by the resolver's default for
            // this component and key. A configured path, or any non-path row, is shown exactly as
            // stored.
            value = string.IsNullOrWhiteSpace(raw) && row.Group == "Paths"
                ? SelravoPathResolver.Resolve(raw, Component, row.Key)
                : raw;
        }
        return new InstanceConfigurationRowDto
        {
            Key = row.Key,
            Label = row.Label,
            Group = row.Group,
            Value = string.IsNullOrWhiteSpace(value) ? null : value,
            Origin = origin.Kind.ToString(),
            Editable = origin.Editable,
        };
    }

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
