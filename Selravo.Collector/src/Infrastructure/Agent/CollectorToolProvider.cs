/*
 * Exposes the collector's configuration, live state, plugins and historian links to an AI agent as
 * named text-returning functions. GetTools wraps each private method with AIFunctionFactory, and
 * the tool descriptions plus the Description attributes on parameters are what the model sees.
 * Tools join configuration from the config service with running instances from the supervisor by
 * collector ID. A configured collector may have no running instance, in which case its live fields
 * render as "—". Not-found cases return an explanatory message string that the model can read,
 * instead of an empty result.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Tools;
using Selravo.Core.Plugins;
using Selravo.Historian.Shared;

namespace Selravo.Collector.Infrastructure.Agent;

public sealed class CollectorToolProvider : IToolProvider
{
    private readonly ConfigService     _config;
    private readonly CollectorSupervisor        _manager;
    private readonly PluginService     _plugins;
    /// <summary>
    /// Optional historian link tracker; when it is null, ListHistorians reports each historian's
    /// status as "not tracked" instead of querying it.
    /// </summary>
    private readonly CollectorHistorianLinks? _links;

    public string Name => "CollectorToolProvider";

    public CollectorToolProvider(ConfigService config, CollectorSupervisor manager, PluginService plugins, CollectorHistorianLinks? links = null)
    {
        _config  = config;
        _manager = manager;
        _plugins = plugins;
        _links   = links;
    }

    /// <summary>
    /// Builds a new tool list on each call; the string passed to each Create call, not the method
    /// name, is the tool name the agent invokes.
    /// </summary>
    public IEnumerable<AITool> GetTools() =>
    [
        AIFunctionFactory.Create(ListCollectors,                "ListCollectors",
            "List all collector instances (grouped by plugin type in the UI) including status, plugin type, tag count, and uptime."),
        AIFunctionFactory.Create(GetCollector,                  "GetCollector",
            "Get full details for a specific collector instance including configuration, live status, tag count, buffer size, and linked historians."),
        AIFunctionFactory.Create(GetCollectorSettings,          "GetCollectorSettings",
            "Get the raw settings JSON for a specific collector instance."),
        AIFunctionFactory.Create(GetCollectorSettingsSchema,    "GetCollectorSettingsSchema",
            "Get the JSON schema describing the configurable fields for a collector instance's plugin type."),
        AIFunctionFactory.Create(GetPluginExampleSettings,      "GetPluginExampleSettings",
            "Get example settings JSON for a given plugin type to understand available configuration fields."),
        AIFunctionFactory.Create(ListPlugins,                   "ListPlugins",
            "List all available collector plugin types that can be used when adding a new collector."),
        AIFunctionFactory.Create(GetPreviewSnapshot,            "GetPreviewSnapshot",
            "Get the current live tag data snapshot for a collector instance, including tag names, last values, units, data types, and buffered sample counts."),
        AIFunctionFactory.Create(GetTagBuffer,                  "GetTagBuffer",
            "Get the buffered TVQ (Time-Value-Quality) history for a specific tag on a collector instance. Returns up to 200 most recent samples, newest first."),
        AIFunctionFactory.Create(GetThroughput,                 "GetThroughput",
            "Get the per-second throughput history (last 10 minutes) for a collector instance."),
        AIFunctionFactory.Create(ListHistorians,                "ListHistorians",
            "List all configured historian connections with their host, port, TLS setting and status (Running, Connecting, Connection Fault or Stopped, with the reason)."),
        AIFunctionFactory.Create(GetPluginDocumentation,        "GetPluginDocumentation",
            "Get the full README documentation for a specific plugin type. Always call this before configuring or diagnosing a collector — it contains the authoritative field descriptions, supported values, and troubleshooting guidance for that plugin."),
    ];

    // ─── Tools ────────────────────────────────────────────────────────────────

    private string ListCollectors()
    {
        // Rows come from configured collectors, not from running instances, so an instance with no
        // matching config entry is never listed.
        var configs = _config.Configs;
        if (configs.Count == 0)
            return "No collectors configured.";

        var sb = new System.Text.StringBuilder();
        // Negative alignment left-pads each column to a fixed width; a longer value is not cut and
        // pushes the rest of its row to the right.
        sb.AppendLine($"{"ID",-30} {"Type",-14} {"Status",-16} {"Tags",-6} {"Buffer",-10} {"Uptime",-10} {"Reason"}");
        sb.AppendLine(new string('-', 100));

        foreach (var cfg in configs)
        {
            // Null when the collector is configured but not currently running under the
            // supervisor.
            var running = _manager.Instances.FirstOrDefault(i => i.Id == cfg.Id);

            // Status and reason are derived from both the supervisor and the config, so they are
            // available even when there is no running instance.
            var live   = CollectorStatusText.For(_manager, cfg);
            var status = PluginStatusMapper.Label(live.Overall);
            var reason = PluginStatusMapper.Reason(live) ?? "—";

            var tags   = running?.TagCount.ToString() ?? "—";
            var buffer = running is not null ? FormatCount(running.BufferCount) : "—";
            // StartedAt can be null on a running instance, which also yields "—".
            var uptime = running?.StartedAt is { } s ? FormatUptime(s) : "—";

            sb.AppendLine($"{cfg.Id,-30} {cfg.Type ?? "—",-14} {status,-16} {tags,-6} {buffer,-10} {uptime,-10} {reason}");
        }
        return sb.ToString();
    }

    private string GetCollector([Description("The collector instance ID")] string id)
    {
        var cfg = _config.FindById(id);
        if (cfg is null) return $"Collector '{id}' not found.";

        var running = _manager.Instances.FirstOrDefault(i => i.Id == id);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Collector: {id}");
        sb.AppendLine();
        sb.AppendLine("## Configuration");
        sb.AppendLine($"- Type:      {cfg.Type ?? "—"}");
        sb.AppendLine($"- Active:    {cfg.Active}");
        // Which historians this collector links to, and under which dataset.
        sb.AppendLine($"- Historians: {DescribeLinks(cfg)}");
        sb.AppendLine();
        sb.AppendLine("## Live State");

        var live = CollectorStatusText.For(_manager, cfg);
        sb.AppendLine($"- Status:    {PluginStatusMapper.Label(live.Overall)}");
        var reason = PluginStatusMapper.Reason(live);
        // Unlike ListCollectors, which prints "—", a missing or empty reason omits the line
        // entirely.
        if (reason is { Length: > 0 }) sb.AppendLine($"- Reason:    {reason}");

        if (running is not null)
        {
            // The "o" format gives a round-trip ISO 8601 timestamp.
            sb.AppendLine($"- Started:   {(running.StartedAt.HasValue ? running.StartedAt.Value.ToString("o") : "—")}");
            sb.AppendLine($"- Uptime:    {(running.StartedAt.HasValue ? FormatUptime(running.StartedAt.Value) : "—")}");
            sb.AppendLine($"- Tags:      {running.TagCount}");
            sb.AppendLine($"- Buffer:    {FormatCount(running.BufferCount)}");
        }

        return sb.ToString();
    }

    // ─── Link / historian description ─────────────────────────────────────────

    private string DescribeLinks(CollectorInstanceConfig cfg)
    {
        var links = cfg.Historians;
        // A null or empty link list both yield "none".
        if (links is not { Count: > 0 }) return "none";

        return string.Join(", ", links.Select(link =>
        {
            // Each link is resolved to a historian name by ID, producing entries such as "Plant A
            // → raw" or "h7 (unknown historian) → no dataset".
            var name = _config.Historians.FirstOrDefault(h => h.Id == link.Id)?.Name;
            var label = name ?? $"{link.Id} (unknown historian)";
            return $"{label} → {link.Dataset ?? "no dataset"}";
        }));
    }

    private async Task<string> GetCollectorSettings([Description("The collector instance ID")] string id)
    {
        if (_config.FindById(id) is null) return $"Collector '{id}' not found.";

        // Plugin-declared secrets are blanked by the config layer; the masker redacts the rest.
        var json = await _config.GetInstanceSettingsAsJsonAsync(id, redactSecretKeys: _plugins.SecretKeysFor(_config.FindById(id)?.Type));
        // Settings that are whitespace-only are treated the same as no stored settings.
        return string.IsNullOrWhiteSpace(json)
            ? $"No settings stored for '{id}'."
            : $"Settings for '{id}' (secrets blanked):\n```json\n{ToolOutputSecretMasker.Mask(json)}\n```";
    }

    private string GetCollectorSettingsSchema([Description("The collector instance ID")] string id)
    {
        var cfg = _config.FindById(id);
        if (cfg is null) return $"Collector '{id}' not found.";
        if (cfg.Type is null) return $"Collector '{id}' has no plugin type assigned, so it has no schema to retrieve.";

        // Schemas are keyed by plugin type, so the collector's Type selects which schema to
        // return.
        if (!_plugins.Schemas.TryGetValue(cfg.Type, out var schema))
            return $"No settings schema found for plugin type '{cfg.Type}'.";

        return $"Settings schema for '{cfg.Type}':\n```json\n{schema}\n```";
    }

    private string GetPluginExampleSettings([Description("Plugin type name, e.g. OpcUa, Mqtt, SparkplugB, Simulator, Telegraf")] string type)
    {
        // On a miss, the reply lists the loaded plugin type keys so the agent can retry with a
        // valid name.
        if (!_plugins.Settings.TryGetValue(type, out var json))
            return $"No example settings found for plugin type '{type}'. Available types: {string.Join(", ", _plugins.Plugins.Keys)}.";

        return $"Example settings for '{type}':\n```json\n{json}\n```";
    }

    private string ListPlugins()
    {
        if (_plugins.Plugins.Count == 0)
            return "No plugins loaded. Check that plugin assemblies are present in the Plugins directory.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Available collector plugin types:");
        sb.AppendLine();
        // Plugins maps each type key to a display name, and both are shown.
        foreach (var (type, name) in _plugins.Plugins)
            sb.AppendLine($"- **{name}** ({type})");

        return sb.ToString();
    }

    private string GetPreviewSnapshot([Description("The collector instance ID")] string instanceId)
    {
        // Preview data exists only on running instances; a configured but stopped collector gets
        // this message.
        var running = _manager.Instances.FirstOrDefault(i => i.Id == instanceId);
        if (running is null)
            return $"Collector '{instanceId}' is not running — no preview data available.";

        var summary = running.GetPreviewSummary();
        if (summary.Count == 0)
            return $"No tags buffered yet for '{instanceId}'. Ensure the collector is running and connected.";

        return FormatPreviewSnapshot(instanceId, summary);
    }

    /// <summary>
    /// Formats a preview tag snapshot, showing at most the first 100 tags.
    /// </summary>
    internal static string FormatPreviewSnapshot(string instanceId,
                                                 IReadOnlyList<CollectorSupervisor.PreviewTagSummary> tags)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Preview snapshot for '{instanceId}' — {tags.Count} tag(s):");
        sb.AppendLine();
        sb.AppendLine($"{"Tag Name",-50} {"Last Value",-16} {"Unit",-12} {"Type",-14} {"Buffered",-9} Fields");
        sb.AppendLine(new string('-', 120));

        foreach (var t in tags.Take(100))
        {
            // Only the first value of the unit map is shown.
            var unit     = t.UOM?.Values.FirstOrDefault() ?? "—";
            // Strips the namespace prefix, so "System.Double" shows as "Double".
            var dataType = t.DataType?.Replace("System.", "") ?? "—";
            var val      = t.LastValue?.ToString() ?? "—";
            // Fields are sorted by key with ordinal comparison so the output order is stable,
            // joined as key=value pairs, and cut to 120 characters.
            var fields   = t.Fields is { Count: > 0 }
                ? Truncate(string.Join(", ", t.Fields.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                                     .Select(kv => $"{kv.Key}={kv.Value}")), 120)
                : "—";
            // The tag name is truncated to its column width so the remaining columns stay aligned.
            sb.AppendLine($"{Truncate(t.Name, 50),-50} {val,-16} {unit,-12} {dataType,-14} {t.BufferedCount,-9} {fields}");
        }

        // For example, 130 tags print 100 rows followed by "... and 30 more tags".
        if (tags.Count > 100)
            sb.AppendLine($"... and {tags.Count - 100} more tags (showing first 100).");

        return sb.ToString();
    }

    private string GetTagBuffer(
        [Description("The collector instance ID")] string instanceId,
        [Description("The tag name")] string tagName)
    {
        var running = _manager.Instances.FirstOrDefault(i => i.Id == instanceId);
        if (running is null)
            return $"Collector '{instanceId}' is not running.";

        var buffer = running.GetPreviewBufferForTag(tagName);
        if (buffer.Count == 0)
            return $"No buffered data for tag '{tagName}' on '{instanceId}'.";

        return FormatTagBuffer(instanceId, tagName, buffer);
    }

    /// <summary>
    /// Formats a buffered TVQ series, showing at most the first 50 samples. A null Value renders as "—".
    /// </summary>
    internal static string FormatTagBuffer(string instanceId, string tagName,
                                           IReadOnlyList<TVQ> tvqs)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Tag buffer for '{tagName}' on '{instanceId}' — {tvqs.Count} sample(s):");
        sb.AppendLine();
        sb.AppendLine($"{"Timestamp (UTC)",-28} {"Value",-20} Quality");
        sb.AppendLine(new string('-', 60));
        foreach (var t in tvqs.Take(50))
            sb.AppendLine($"{t.Timestamp,-28:o} {((object?)t.Value)?.ToString() ?? "—",-20} {t.Quality}");
        // With 80 samples, the first 50 are printed and the trailing line reports 30 not shown.
        if (tvqs.Count > 50)
            sb.AppendLine($"... {tvqs.Count - 50} older samples not shown.");
        return sb.ToString();
    }

    private string GetThroughput([Description("The collector instance ID")] string instanceId)
    {
        var running = _manager.Instances.FirstOrDefault(i => i.Id == instanceId);
        if (running is null)
            return $"Collector '{instanceId}' is not running.";

        var history = running.ThroughputHistory;
        if (history.Count == 0)
            return $"No throughput data yet for '{instanceId}'.";

        // Average and peak cover the whole history; the empty check above matters because Average
        // and Max throw on an empty sequence.
        var avg  = history.Average(h => h.TagsPerSecond);
        var peak = history.Max(h => h.TagsPerSecond);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Throughput for '{instanceId}' (last {history.Count} samples):");
        sb.AppendLine($"- Average: {avg:F2} pts/sec");
        sb.AppendLine($"- Peak:    {peak:F2} pts/sec");
        sb.AppendLine();
        sb.AppendLine("Recent samples (newest first):");
        // Reverse followed by Take(10) prints the last ten history entries, last one first.
        foreach (var (ts, rate) in history.Reverse().Take(10))
            sb.AppendLine($"  {ts:HH:mm:ss}  {rate:F2} pts/sec");

        return sb.ToString();
    }

    private string ListHistorians()
    {
        var historians = _config.Historians;
        if (historians.Count == 0)
            return "No historian connections configured.";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{"ID",-24} {"Name",-24} {"Host",-20} {"Port",-8} TLS");
        sb.AppendLine(new string('-', 82));
        foreach (var h in historians)
        {
            // Comparing to true makes a null UseTls print False.
            sb.AppendLine($"{h.Id,-24} {h.Name,-24} {h.Host ?? "—",-20} {h.Port?.ToString() ?? "—",-8} {h.UseTls == true}");

            // Each historian gets a second, indented line with its link status.
            sb.AppendLine($"    Status: {(_links is null ? "not tracked" : PluginStatusMapper.Summary(_links.Status(h.Id)))}");
        }
        return sb.ToString();
    }

    private string GetPluginDocumentation([Description("Plugin type name, e.g. OpcUa, Mqtt, SparkplugB, Simulator, Telegraf")] string type)
    {
        // Both paths go through GetFullPath, so ".." segments in the type are resolved before the
        // prefix check. For example, "../x" lands outside plugin-docs and is rejected.
        var docsDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "plugin-docs"));
        var docPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(docsDir, $"{type}.md"));
        // Adding a trailing separator to the prefix stops a sibling directory such as
        // "plugin-docs-old" from passing the check. The comparison is ordinal and therefore
        // case-sensitive.
        var inDocsDir = docPath.StartsWith(
            System.IO.Path.TrimEndingDirectorySeparator(docsDir) + System.IO.Path.DirectorySeparatorChar,
            StringComparison.Ordinal);
        // Both an out-of-directory path and a missing file get the same reply, which lists the doc
        // names that do exist.
        if (!inDocsDir || !System.IO.File.Exists(docPath))
        {
            var dir      = docsDir;
            // The available names are the .md file names in the docs directory, without their
            // extension.
            var fallback = System.IO.Directory.Exists(dir)
                ? string.Join(", ", System.IO.Directory.GetFiles(dir, "*.md").Select(System.IO.Path.GetFileNameWithoutExtension))
                : "none (plugin-docs directory not found)";
            return $"No documentation found for plugin type '{type}'. Available: {fallback}.";
        }
        // The whole README is returned unmodified as the tool result.
        return System.IO.File.ReadAllText(docPath);
    }

    // ─── Formatting helpers ───────────────────────────────────────────────────

    private static string FormatUptime(DateTime startedAt)
    {
        // Elapsed time is measured against UtcNow, so startedAt must be UTC for the figure to be
        // right. For example, 5400 s gives "1h 30m" and 90061 s gives "1d 1h".
        var elapsed = (int)(DateTime.UtcNow - startedAt).TotalSeconds;
        // A start time in the future gives a negative count, such as "-5s", because every negative
        // value passes this first check.
        if (elapsed < 60)   return $"{elapsed}s";
        if (elapsed < 3600) return $"{elapsed / 60}m";
        if (elapsed < 86400) return $"{elapsed / 3600}h {elapsed % 3600 / 60}m";
        return $"{elapsed / 86400}d {elapsed % 86400 / 3600}h";
    }

    /// <summary>
    /// For example, 1_234_567 gives "1.2M", 1500 gives "1.5k" and 999 gives "999". F1 rounding
    /// makes 999_950 print as "1000.0k".
    /// </summary>
    private static string FormatCount(long n) => n switch
    {
        >= 1_000_000 => $"{n / 1_000_000.0:F1}M",
        >= 1_000     => $"{n / 1_000.0:F1}k",
        _            => n.ToString()
    };

    /// <summary>
    /// Keeps max minus one characters and appends an ellipsis, so the result is exactly max
    /// characters long. For example, a 52-character name with max 50 becomes 49 characters plus
    /// "…".
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..(max - 1)] + "…" : s;
}
