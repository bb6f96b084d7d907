/*
 * Builds one text fragment that describes every configured connector instance for agent sessions,
 * joining the instance list from ConfigService with runtime statuses from ConnectorSupervisor by
 * instance id. GetContextAsync ignores its parameters and cancellation token and completes
 * synchronously. The overview is rebuilt on each call, so it shows the state at the moment an
 * agent asks for context.
 */
using System.Text;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;
using Selravo.Core.Plugins;
using Selravo.Core.UI.Contracts;
using Selravo.Connect.Plugins;

namespace Selravo.Connect.Infrastructure.Agent;

/// <summary>
/// Provides live connector inventory and runtime status to agent sessions.
/// </summary>
public sealed class ConnectorContextProvider : IContextProvider
{
    private readonly ConfigService _config;
    private readonly ConnectorSupervisor _manager;

    public ConnectorContextProvider(ConfigService config, ConnectorSupervisor manager)
    {
        _config = config;
        _manager = manager;
    }

    public Task<IEnumerable<ContextFragment>> GetContextAsync(
        IDictionary<string, string>? parameters,
        CancellationToken ct = default)
    {
        var fragments = new List<ContextFragment>();

        fragments.Add(new ContextFragment(
            "Connector Overview",
            BuildOverview(),
            Priority: 10));

        return Task.FromResult<IEnumerable<ContextFragment>>(fragments);
    }

    private string BuildOverview()
    {
        var instances = _config.Connectors;
        if (instances.Count == 0)
            return "No connector instances are configured yet.";

        // Runtime statuses are keyed by instance id with ordinal, case-sensitive comparison, so an
        // id that differs only in case finds no record.
        var statuses = _manager.GetStatuses()
            .ToDictionary(s => s.InstanceId, s => s.Status, StringComparer.Ordinal);

        var enabledCount = instances.Count(c => c.Enabled);
        // An instance the supervisor has no record for gets a status derived from its Enabled flag
        // alone, so each configured instance still gets a line.
        var running = instances
            .Select(c => (Config: c, Status: statuses.TryGetValue(c.Id, out var record)
                ? record
                : Core.Plugins.PluginStatusMapper.ToStatus(null, c.Enabled)))
            .ToList();
        // Only an Overall value of exactly "Running" is counted. For example, 3 instances with 2
        // enabled and 1 running give "There are 3 connector instance(s). 2 enabled, 1 running."
        var runningCount = running.Count(s => s.Status.Overall == "Running");

        var sb = new StringBuilder();
        sb.AppendLine($"There are {instances.Count} connector instance(s). {enabledCount} enabled, {runningCount} running.");
        sb.AppendLine();
        foreach (var (c, status) in running)
        {
            var reason = PluginStatusMapper.Reason(status);
            sb.AppendLine($"  - {c.Id} ({c.Type ?? "untyped"}), status {PluginStatusMapper.Label(status.Overall)}{(reason is null ? "" : ": " + reason)}");
        }
        // TrimEnd drops the newline left after the last instance line.
        return sb.ToString().TrimEnd();
    }
}
