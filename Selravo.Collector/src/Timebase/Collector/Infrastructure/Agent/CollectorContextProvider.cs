/*
 * Builds a plain-text summary of every configured collector instance and its current status, and
 * returns it as a single context fragment. GetContextAsync does not use its parameters or token;
 * it wraps the summary in an already completed task. The summary pairs each config from
 * ConfigService with a status that CollectorStatusText derives from CollectorSupervisor.
 */
using System.Text;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Models;
using Selravo.Core.Plugins;

namespace Selravo.Collector.Infrastructure.Agent;

public sealed class CollectorContextProvider : IContextProvider
{
    private readonly ConfigService _config;
    private readonly CollectorSupervisor _manager;

    public CollectorContextProvider(ConfigService config, CollectorSupervisor manager)
    {
        _config = config;
        _manager = manager;
    }

    public Task<IEnumerable<ContextFragment>> GetContextAsync(IDictionary<string, string> parameters, CancellationToken ct = default)
    {
        var fragments = new List<ContextFragment>();
        fragments.Add(new ContextFragment("Collector Overview", BuildCollectorSummary(), 10));
        return Task.FromResult<IEnumerable<ContextFragment>>(fragments);
    }

    private string BuildCollectorSummary()
    {
        var configs = _config.Configs;
        // Returns an explanatory sentence instead of an empty summary when nothing is configured.
        if (configs.Count == 0) return "No collector instances are configured yet.";

        // ToList computes each status once, so both groupings below read the same snapshot instead
        // of re-querying the supervisor.
        var pairs = configs
            .Select(c => (Config: c, Status: CollectorStatusText.For(_manager, c)))
            .ToList();
        // Labels that occur twice and once give "2 A, 1 B", ordered by label ignoring case.
        var byStatus = pairs
            .GroupBy(r => PluginStatusMapper.Label(r.Status.Overall))
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select(g => $"{g.Count()} {g.Key}");
        var byType = pairs
            .GroupBy(r => r.Config.Type ?? "untyped")
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        sb.AppendLine($"There are {configs.Count} collector instance(s): {string.Join(", ", byStatus)}.");
        sb.AppendLine();

        foreach (var group in byType)
        {
            // Compares the raw Overall value, not the mapped label.
            var running = group.Count(r => r.Status.Overall == "Running");
            sb.AppendLine($"Plugin '{group.Key}': {group.Count()} collector(s), {running} running.");
            foreach (var (cfg, status) in group)
                sb.AppendLine($"  - {cfg.Id} ({cfg.Type ?? "untyped"}): {CollectorStatusText.Describe(status)}");
        }

        // TrimEnd drops the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
