/*
 * Registers the host's REST routes and builds host issue reports. Map adds the app, license, host
 * settings, Atlas, connector, plugin, activity, issues and log-stream endpoints. It passes the
 * auth flag read from configuration to every group except the app endpoints and the log stream.
 * PluginIssues and AtlasIssues turn plugin and Atlas link status into HostIssue records, at most
 * one per instance or target. ResolveSettingsFilePath locates settings.config under the resolved
 * settings root.
 */
using System.Collections.Generic;
using Selravo.Connect.App;
using Selravo.Connect.Auth;
using Selravo.Connect.Plugins;
using Selravo.Core.Configuration;
using Selravo.Core.Host.Licensing;
using Selravo.Core.Host.Plugins;
using Selravo.Core.Plugins;
using Selravo.Core.UI.Contracts;

namespace Selravo.Connect;

/// <summary>
/// Route mapping for the host's REST surface.
/// </summary>
public static class ConnectorEndpoints
{
    public static IEndpointRouteBuilder Map(this IEndpointRouteBuilder builder, IConfiguration configuration)
    {
        builder.MapAppEndpoints(configuration);
        bool authEnabled = configuration.IsAuthEnabled();

        builder.MapSelravoLicense("Connector", authEnabled);
        // Each MapGroup("/app") call creates a separate group builder with the same prefix, so
        // these groups share a path but not their conventions.
        builder.MapGroup("/app").MapHostSettingsEndpoints(configuration, authEnabled: authEnabled);
        builder.MapGroup("/app").MapAtlasEndpoints(authEnabled);
        builder.MapGroup("/app").MapConnectorEndpoints(authEnabled);
        builder.MapSelravoPlugins(gateMutations: authEnabled);
        builder.MapGroup("/app").MapActivityEndpoints(authEnabled: authEnabled);
        builder.MapGroup("/app").MapIssuesEndpoints(authEnabled, configuration);
        builder.MapConnectorLogStream(configuration);
        return builder;
    }

    internal static string ResolveSettingsFilePath(IConfiguration configuration)
    {
        // GetFullPath makes the resolved root absolute against the current directory at the time
        // of the call.
        string root = Path.GetFullPath(SelravoPathResolver.Resolve(
            configuration.GetValue<string>("Settings"), "Connector", "Settings"));
        return Path.Combine(root, "settings.config");
    }

    /// <summary>
    /// A plugin instance that is not running, connecting, starting or stopping is
    /// reported as an error, one issue per instance.
    /// </summary>
    internal static IEnumerable<HostIssue> PluginIssues(PluginStatus status)
    {
        string overall = status.Status.Overall;
        // Healthy or transitional states yield no issue. Every other value, including "Failed" and
        // any unrecognised string, yields exactly one.
        if (overall is "Running" or "Connecting" or "Starting" or "Stopping")
        {
            yield break;
        }

        // For "Failed" the connection reason is used and no retry time is added. For other states
        // the failure reason is followed, when a retry is scheduled, by " Next attempt at " and
        // the time in round-trip ("O") format.
        string description = overall == "Failed"
            ? status.Status.ConnectionReason ?? "The plugin instance is running but cannot reach what it is for."
            : (status.FailureReason ?? "The plugin instance is in a non-running state.") +
              (status.NextAttemptUtc is { } retryAt ? $" Next attempt at {retryAt:O}." : "");

        var diagnostics = new Dictionary<string, string>
        {
            ["state"] = status.State,
            ["overall"] = overall,
            ["type"] = status.TypeName,
            ["bindingVersion"] = status.BindingVersion.ToString(),
        };
        // The optional keys are added only when a value exists, so consumers must not expect
        // "connection" or "failedSince" to be present.
        if (status.Status.Connection is { } connection)
        {
            diagnostics["connection"] = connection;
        }
        if (overall == "Failed" && status.Status.FailedSinceUtc is { } since)
        {
            diagnostics["failedSince"] = since.ToString("O");
        }

        // The id joins the instance and the state. For example, instance "a1" in state "Stopped"
        // gives "plugin:a1:Stopped", and the same instance in another state gives a different
        // issue id.
        yield return new HostIssue(
            Id: $"plugin:{status.InstanceId}:{overall}",
            Severity: "error",
            Category: "plugin",
            Title: $"Connector '{status.InstanceId}' is {PluginStatusMapper.Label(overall)}",
            Description: description,
            Target: "instance:" + status.InstanceId,
            Diagnostics: diagnostics);
    }

    /// <summary>
    /// One error issue per Atlas target whose link is in the failed state.
    /// </summary>
    internal static IEnumerable<HostIssue> AtlasIssues(ConfigService config, ConnectorAtlasLinks links, ConnectorWorker worker)
    {
        // Walks every configured target, but only links whose overall status is "Failed" produce
        // an issue.
        foreach (var target in config.Atlases)
        {
            PluginInstanceStatus status = links.Status(target.Id);
            if (status.Overall == "Failed")
            {
                // A missing hub URL or handshake time becomes an empty string, so all three keys
                // are always present. The handshake time is read from the worker, not per target.
                var diagnostics = new Dictionary<string, string>
                {
                    ["overall"] = status.Overall,
                    ["hubUrl"] = target.HubUrl ?? "",
                    ["lastHandshakeAt"] = worker.LastHandshakeAt?.ToString("O") ?? "",
                };
                if (status.FailedSinceUtc is { } since)
                {
                    diagnostics["failedSince"] = since.ToString("O");
                }
                // Unlike plugin issues, Atlas issues carry no Target. The id follows the pattern
                // "atlas:<target id>:Failed".
                yield return new HostIssue(
                    Id: $"atlas:{target.Id}:{status.Overall}",
                    Severity: "error",
                    Category: "connection",
                    Title: $"{ConnectorWorker.TargetLabel(target.Name, target.Id)} is {PluginStatusMapper.Label(status.Overall)}",
                    Description: status.ConnectionReason ?? "This host cannot reach the Atlas target. New advertisements and subscription acks wait until it can.",
                    Target: null,
                    Diagnostics: diagnostics);
            }
        }
    }

    /// <summary>
    /// One actionable fact about the host.
    /// </summary>
    public sealed record HostIssue(
        string Id,
        string Severity,
        string Category,
        string Title,
        string Description,
        string? Target,
        IReadOnlyDictionary<string, string>? Diagnostics = null);
}
