/*
 * Builds the host's issue list for the UI in a single GET. It runs a fixed sequence of checks and
 * appends results in that order. The checks are: plugin status issues, enabled connectors with a
 * missing or unloaded plugin type, aliases shared by several sources, links to undefined Atlas
 * keys, link-level Atlas issues, an empty Atlas list, incomplete identity provider settings when
 * auth is on, and unloaded plugin contexts that are still alive. Each issue carries a stable id
 * built from the kind and the offending ids, so the same problem yields the same id on every call.
 * Issues are returned, never thrown, and the route needs "UiAccess" only when auth is enabled.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Connect.Plugins;
using Selravo.Core.Configuration;

namespace Selravo.Connect.App;

public static class IssuesAppEndpoints
{
    public static RouteGroupBuilder MapIssuesEndpoints(this RouteGroupBuilder group, bool authEnabled, IConfiguration configuration)
    {
        var getIssues = group.MapGet("/issues", ([FromServices] ConfigService config, [FromServices] ConnectorSupervisor manager, [FromServices] ConnectorWorker worker, HttpContext ctx) =>
        {
            var issues = new List<ConnectorEndpoints.HostIssue>();
            // Resolved optionally from request services. When it is not registered, the link-level
            // Atlas checks further down are skipped.
            var links = ctx.RequestServices.GetService<ConnectorAtlasLinks>();

            foreach (var status in manager.GetStatuses())
            {
                issues.AddRange(ConnectorEndpoints.PluginIssues(status));
            }

            // Fetched once before the loop so every connector is checked against the same set of
            // loaded module names.
            var modules = manager.GetModules();
            foreach (var connector in config.Connectors)
            {
                // Disabled connectors are skipped for type checks only; the Atlas link loop below
                // still checks them.
                if (!connector.Enabled)
                {
                    continue;
                }
                // A blank type is a warning because it needs recreating the connector. A type that
                // is set but absent from the modules is an error that names the type. For example,
                // connector "c1" with type "Foo" not loaded yields id "config:c1:unknown-type".
                if (string.IsNullOrWhiteSpace(connector.Type))
                {
                    issues.Add(new ConnectorEndpoints.HostIssue(
                        "config:" + connector.Id + ":no-type",
                        "warning",
                        "config",
                        "Connector '" + connector.Id + "' has no plugin type",
                        "The connector is enabled but no plugin Type is set, so it cannot be materialised. A type cannot be set after create: remove this connector and add it again with the plugin it should run.",
                        "instance:" + connector.Id,
                        null));
                }
                else if (!modules.ContainsKey(connector.Type))
                {
                    issues.Add(new ConnectorEndpoints.HostIssue(
                        "config:" + connector.Id + ":unknown-type",
                        "error",
                        "config",
                        $"Connector '{connector.Id}' references unknown plugin '{connector.Type}'",
                        "No module named '" + connector.Type + "' is loaded. Drop the plugin DLL into the host's Plugins/ folder, or change the connector's Type.",
                        "instance:" + connector.Id,
                        new Dictionary<string, string> { ["type"] = connector.Type }));
                }
            }

            foreach (var duplicate in config.DuplicateAliases())
            {
                // Each holder is shown as its id plus its name, falling back to the id when the
                // name is blank. For holders a ("Line A") and b with no name, the text reads 'a'
                // ("Line A") and 'b' ("b").
                var holders = duplicate.Holders.Select(h => $"'{h.Id}' (\"{(string.IsNullOrWhiteSpace(h.Name) ? h.Id : h.Name)}\")");
                issues.Add(new ConnectorEndpoints.HostIssue(
                    "config:duplicate-alias:" + duplicate.Alias,
                    "error",
                    "config",
                    $"Alias '{duplicate.Alias}' is claimed by {duplicate.Holders.Count} sources",
                    string.Join(" and ", holders) + " all advertise the alias '" + duplicate.Alias + "'. An alias is the first segment of an Atlas binding path, so every path written against it is now ambiguous - which source Atlas resolves it to depends on the order the advertisements arrived. Give all but one of them a distinct alias.",
                    "instance:" + duplicate.Holders[0].Id,
                    new Dictionary<string, string>
                    {
                        ["alias"] = duplicate.Alias,
                        ["instances"] = string.Join(", ", duplicate.Holders.Select(h => h.Id)),
                    }));
            }

            // Atlas keys are matched with case-sensitive ordinal comparison, so "Main" and "main"
            // count as different keys.
            var atlasIds = config.Atlases.Select(a => a.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var connector in config.Connectors)
            {
                // A connector with a null or empty list has no links to check and yields nothing
                // here.
                if (connector.AtlasIds == null || connector.AtlasIds.Count == 0)
                {
                    continue;
                }
                foreach (var atlasId in connector.AtlasIds)
                {
                    if (!atlasIds.Contains(atlasId))
                    {
                        // The id includes the Atlas key, so one connector with two bad links
                        // produces two distinct issues.
                        issues.Add(new ConnectorEndpoints.HostIssue(
                            "config:" + connector.Id + ":unknown-atlas:" + atlasId,
                            "warning",
                            "config",
                            $"Connector '{connector.Id}' targets unknown Atlas '{atlasId}'",
                            "The Atlas key '" + atlasId + "' is not defined in atlas.config. Either add it on the Atlases page or remove the link.",
                            "instance:" + connector.Id,
                            null));
                    }
                }
            }

            if (links != null)
            {
                issues.AddRange(ConnectorEndpoints.AtlasIssues(config, links, worker));
            }

            // Reported as info rather than warning, since an empty Atlas list is a valid state.
            if (config.Atlases.Count == 0)
            {
                issues.Add(new ConnectorEndpoints.HostIssue(
                    "config:no-atlases",
                    "info",
                    "config",
                    "No Atlases configured",
                    "Add at least one Atlas connection target so connectors can advertise to it.",
                    null,
                    null));
            }

            // Only checked when auth is enabled. Host and port must both be non-blank; missing
            // values are stored as empty strings in the issue data.
            if (PulseConnection.IsAuthEnabled(configuration))
            {
                var host = configuration["Pulse:Host"];
                var port = configuration["Pulse:Port"];
                if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(port))
                {
                    issues.Add(new ConnectorEndpoints.HostIssue(
                        "auth:idp-incomplete",
                        "error",
                        "auth",
                        "Auth is enabled but the IdP is misconfigured",
                        "Pulse:Auth:Enabled is true but Pulse:Host or Pulse:Port is empty. Pulse is the identity provider, so the host will refuse to start until both are set.",
                        null,
                        new Dictionary<string, string> { ["host"] = host ?? "", ["port"] = port ?? "" }));
                }
            }

            // Only contexts still reported as alive become issues. The id includes the version, so
            // each version of the same type is reported separately, for example "memory:Foo:v3".
            // Age is rounded to whole seconds in the text and kept to one decimal in the data.
            foreach (var unload in manager.GetUnloadStatuses())
            {
                if (!unload.IsAlive)
                {
                    continue;
                }
                issues.Add(new ConnectorEndpoints.HostIssue(
                    $"memory:{unload.TypeName}:v{unload.Version}",
                    "warning",
                    "memory",
                    $"Plugin context '{unload.TypeName}' v{unload.Version} is still alive",
                    $"The plugin's old AssemblyLoadContext has been unloaded but is still alive after {unload.AgeSeconds:F0}s. This usually indicates a static reference inside the plugin that prevents collection (timer, thread, event subscription).",
                    null,
                    new Dictionary<string, string>
                    {
                        ["typeName"] = unload.TypeName,
                        ["version"] = unload.Version.ToString(),
                        ["ageSeconds"] = unload.AgeSeconds.ToString("F1"),
                    }));
            }

            return Results.Ok(issues);
        }).ExcludeFromDescription();

        if (authEnabled)
        {
            getIssues.RequireAuthorization("UiAccess");
        }
        return group;
    }
}
