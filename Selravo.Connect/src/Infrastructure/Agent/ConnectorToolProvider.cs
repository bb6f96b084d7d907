/*
 * Exposes connector inventory to an agent as AI functions: GetTools binds eight private methods to
 * tool names and descriptions through AIFunctionFactory, which also reads each parameter's
 * Description attribute. Each tool builds plain text or Markdown from ConfigService (configured
 * instances and Atlas connections), ConnectorSupervisor (runtime status records), PluginService
 * (catalog, schemas, secret key lists) and ConnectorWorker (host identity and handshake). An
 * unknown id or type is returned as a message string rather than thrown, so the agent reads it as
 * ordinary tool output.
 */
using System.ComponentModel;
using System.Text;
using Selravo.Core.Agent.Abstractions;
using Selravo.Core.Agent.Tools;
using Selravo.Connect;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Plugins;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;

namespace Selravo.Connect.Infrastructure.Agent;

/// <summary>
/// Provides agent tools for Connector itself: instance inventory and settings, plugin inventory
/// and documentation, Atlas configuration, and host status.
/// </summary>
public sealed class ConnectorToolProvider : IToolProvider
{
    private readonly ConfigService _config;
    private readonly ConnectorSupervisor _manager;
    private readonly PluginService _plugins;
    private readonly ConnectorWorker _worker;
    /// <summary>
    /// Optional; when it is absent, TargetStatus reports every Atlas target as "not tracked".
    /// </summary>
    private readonly ConnectorAtlasLinks? _links;

    /// <summary>
    /// Logged when GetTools throws during MCP tool registration, so it identifies this provider
    /// there.
    /// </summary>
    public string Name => "ConnectorToolProvider";

    public ConnectorToolProvider(ConfigService config, ConnectorSupervisor manager, PluginService plugins, ConnectorWorker worker, ConnectorAtlasLinks? links = null)
    {
        _config = config;
        _manager = manager;
        _plugins = plugins;
        _worker = worker;
        _links = links;
    }

    /// <summary>Renders an Atlas target's latest outcome: its last reported status, else "not tracked".</summary>
    private string TargetStatus(string atlasId) =>
        _links is { } links
            ? PluginStatusMapper.Summary(links.Status(atlasId))
            : "not tracked";

    /// <summary>
    /// The descriptions are what the model reads to pick a tool and to interpret its output, so
    /// they should stay consistent with what each method actually returns.
    /// </summary>
    public IEnumerable<Microsoft.Extensions.AI.AITool> GetTools()
    {
        return
        [
            Microsoft.Extensions.AI.AIFunctionFactory.Create(ListConnectors, name: "ListConnectors",
                description: "List all configured connector instances with their plugin type and status (Stopped, Starting, Connecting, Running, Connection Fault, Config Fault, Suspended or Stopping) and the reason for it."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetConnector, name: "GetConnector",
                description: "Get full details for a specific connector instance including its status and the reason for it, Atlas connection state, and advertised datasources."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetConnectorSettings, name: "GetConnectorSettings",
                description: "Get the settings JSON for a connector instance. Credential-bearing values are masked."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetConnectorSettingsSchema, name: "GetConnectorSettingsSchema",
                description: "Get the property-editor schema (field names, types, descriptions) for a connector instance's plugin type."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(ListPlugins, name: "ListPlugins",
                description: "List all available connector plugin types with display name, description, and instance count."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetPluginDocumentation, name: "GetPluginDocumentation",
                description: "Get the README documentation for a specific plugin type. " +
                             "Always call this before configuring or diagnosing a connector — it is the authoritative source for field names, valid values, and troubleshooting guidance."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(ListAtlases, name: "ListAtlases",
                description: "List all configured Atlas connections with their hub URL and reconnect settings."),
            Microsoft.Extensions.AI.AIFunctionFactory.Create(GetHostStatus, name: "GetHostStatus",
                description: "Get the Connector host status including the primary Atlas target's status (Running, Connecting or Connection Fault, with the reason) and the last handshake time."),
        ];
    }

    // ── Connectors ───────────────────────────────────────────

    private string ListConnectors()
    {
        var instances = _config.Connectors;
        if (instances.Count == 0)
            return "No connector instances are configured.";

        // Ordinal keys match instance ids exactly, so each row below finds its record with one
        // lookup.
        var statusByInstance = _manager.GetStatuses()
            .ToDictionary(s => s.InstanceId, s => s, StringComparer.Ordinal);

        var sb = new StringBuilder();
        // Columns are fixed width: ID and Type are padded to 30 and Status to 18, and Reason is
        // left unpadded. Longer values push later columns out of line rather than being cut.
        sb.AppendLine($"{"ID",-30} {"Type",-30} {"Status",-18} {"Reason"}");
        sb.AppendLine(new string('-', 100));
        foreach (var c in instances)
        {
            // A missing record leaves record null, and StatusOf then falls back to the status
            // derived from the Enabled flag.
            statusByInstance.TryGetValue(c.Id, out var record);
            var status = StatusOf(record, c.Enabled);
            // TrimEnd removes the status padding and separator left when there is no reason, so
            // such a row ends right after the status label.
            sb.AppendLine($"{c.Id,-30} {c.Type ?? "-",-30} {PluginStatusMapper.Label(status.Overall),-18} {PluginStatusMapper.Reason(status) ?? ""}".TrimEnd());
        }
        return sb.ToString();
    }

    /// <summary>The runtime status of an instance: its runtime record, else the derived fallback.</summary>
    private static PluginInstanceStatus StatusOf(PluginStatus? record, bool enabled) =>
        record?.Status ?? PluginStatusMapper.ToStatus(runtime: null, enabled);

    private string GetConnector(
        [Description("The connector instance ID")] string id)
    {
        var instance = _config.FindById(id);
        if (instance is null)
            return $"Connector '{id}' not found.";

        var statuses = _manager.GetStatuses();
        // Matching with == is ordinal, the same comparison ListConnectors uses.
        var record = statuses.FirstOrDefault(s => s.InstanceId == id);
        // The resolved module is used only for the capability line, where it is tested by
        // interface type.
        var plugin = ConnectorProbeSupport.ResolveModule(_manager, instance.Type);
        var atlases = _config.Atlases;

        var sb = new StringBuilder();
        sb.AppendLine($"# Connector: {id}");
        sb.AppendLine();
        sb.AppendLine("## Configuration");
        sb.AppendLine($"- Type:    {instance.Type ?? "—"}");
        sb.AppendLine($"- Enabled: {(instance.Enabled ? "yes" : "no")}");
        // A null or empty AtlasIds list means the instance has no Atlas filter.
        sb.AppendLine($"- Atlases: {(instance.AtlasIds?.Count > 0 ? string.Join(", ", instance.AtlasIds) : "all (no filter)")}");
        sb.AppendLine();

        sb.AppendLine("## Runtime");
        var status = StatusOf(record, instance.Enabled);
        sb.AppendLine($"- Status:      {PluginStatusMapper.Label(status.Overall)}");
        var reason = PluginStatusMapper.Reason(status);
        if (!string.IsNullOrEmpty(reason)) sb.AppendLine($"- Reason:      {reason}");
        // With no runtime record, the status shown above is the fallback derived from Enabled.
        if (record is null)
        {
            sb.AppendLine("- Plugin not loaded.");
        }
        else
        {
            sb.AppendLine($"- Plugin type: {record.TypeName}");
            sb.AppendLine($"- Datasources: {record.DescriptorCount}");
            // Each flag is true only when the resolved module implements that interface. A null
            // module prints False for both.
            sb.AppendLine($"- Capabilities: test={plugin is ITestablePlugin<IConnectorPluginContext>}, preview={plugin is IPreviewablePlugin<IConnectorPluginContext>}");
        }
        sb.AppendLine();

        sb.AppendLine("## Atlas connections");
        // The same filter rule as above applies: with no filter, every configured Atlas id gets a
        // line. For example, Atlases a1 and a2 produce two lines.
        var targetIds = instance.AtlasIds is { Count: > 0 }
            ? instance.AtlasIds
            : [.. atlases.Select(a => a.Id)];
        foreach (var targetId in targetIds)
        {
            var atlas = _config.FindAtlas(targetId);
            // An id in AtlasIds with no matching Atlas still gets a line, with "—" as its address.
            sb.AppendLine($"  - {targetId}: {atlas?.HubUrl ?? "—"}  |  status: {TargetStatus(targetId)}");
        }

        return sb.ToString();
    }

    // ── Connector settings ───────────────────────────────────

    private async Task<string> GetConnectorSettings(
        [Description("The connector instance ID")] string id)
    {
        if (_config.FindById(id) is null)
            return $"Connector '{id}' not found.";

        // The instance's plugin type selects which secret keys and auth-mode paths ConfigService
        // receives when it serializes the settings.
        var json = await _config.GetInstanceSettingsAsJsonAsync(id, default, _plugins.SecretKeysFor(_config.FindById(id)?.Type), _plugins.AuthModePathsFor(_config.FindById(id)?.Type));
        if (string.IsNullOrWhiteSpace(json))
            return $"No settings stored for '{id}'.";

        // The serialized JSON also passes through ToolOutputSecretMasker before it reaches the
        // agent.
        var safe = ToolOutputSecretMasker.Mask(json);
        return $"Settings for '{id}' (secrets blanked):\n```json\n{safe}\n```";
    }

    private string GetConnectorSettingsSchema(
        [Description("The connector instance ID")] string id)
    {
        var instance = _config.FindById(id);
        if (instance is null)
            return $"Connector '{id}' not found.";

        // Schemas are keyed by plugin type, so an instance without a type cannot be matched to
        // one.
        if (instance.Type is null)
            return $"Connector '{id}' has no plugin type assigned.";

        if (!_plugins.Schemas.TryGetValue(instance.Type, out var schemaJson))
            return $"No settings schema found for plugin type '{instance.Type}'. " +
                   "The plugin may not expose an IConnectorSettings POCO.";

        return $"Settings schema for '{instance.Type}':\n```json\n{schemaJson}\n```";
    }

    // ── Plugins ───────────────────────────────────────────────

    private string ListPlugins()
    {
        // The catalog is read once here. The private catalog property at the end of the class
        // returns the same dictionary.
        var catalog = _plugins.Catalog;

        if (catalog.Count == 0)
            return "No plugins loaded. Check that plugin assemblies are present in the plugins directory.";

        // How many configured instances use each plugin type.
        var instanceCounts = _config.Connectors
            .Where(c => !string.IsNullOrEmpty(c.Type))
            .GroupBy(c => c.Type!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        var sb = new StringBuilder();
        sb.AppendLine($"{"TypeName",-36} {"Display Name",-28} {"Instances",-10} Description");
        sb.AppendLine(new string('-', 100));

        foreach (var info in catalog.Values)
        {
            // A plugin type with no configured instances leaves count at its default of 0.
            instanceCounts.TryGetValue(info.TypeName, out var count);
            sb.AppendLine($"{info.TypeName,-36} {info.DisplayName ?? "—",-28} {count,-10} {info.Description ?? "—"}");
        }

        return sb.ToString();
    }

    // ── Plugin documentation ──────────────────────────────────

    private string GetPluginDocumentation(
        [Description("Plugin type name, e.g. IETF.Http, Selravo.Historian, Microsoft.SqlServer")] string type)
    {
        // First attempt: the runtime record whose TypeName matches case-insensitively supplies the
        // plugin's directory name.
        var statuses = _manager.GetStatuses();
        var info = statuses.FirstOrDefault(s =>
            string.Equals(s.TypeName, type, StringComparison.OrdinalIgnoreCase));

        // Plugin folders are looked up under a Plugins directory beside the application's base
        // directory.
        var pluginsDir = Path.Combine(AppContext.BaseDirectory, "Plugins");

        if (info is not null && !string.IsNullOrEmpty(info.DirectoryName))
        {
            var readmePath = Path.Combine(pluginsDir, info.DirectoryName, "README.md");
            if (File.Exists(readmePath))
                return File.ReadAllText(readmePath);
        }

        // Fallback: a plugin folder named like the type, ignoring case. For example, type
        // "ietf.http" matches Plugins/IETF.Http/README.md even when no runtime record exists.
        if (Directory.Exists(pluginsDir))
        {
            foreach (var dir in Directory.GetDirectories(pluginsDir))
            {
                var readmePath = Path.Combine(dir, "README.md");
                if (string.Equals(Path.GetFileName(dir), type, StringComparison.OrdinalIgnoreCase) && File.Exists(readmePath))
                    return File.ReadAllText(readmePath);
            }
        }

        // Listing the catalog keys lets the agent retry with a valid type name.
        var available = catalog.Count > 0
            ? string.Join(", ", catalog.Keys)
            : "none loaded";
        return $"No documentation found for plugin type '{type}'. " +
               $"Available plugins: {available}.";
    }

    // ── Atlas connections ─────────────────────────────────────

    private string ListAtlases()
    {
        var atlases = _config.Atlases;
        if (atlases.Count == 0)
            return "No Atlas connections configured.";

        var sb = new StringBuilder();
        // Column widths are 14, 24, 18 and 40, and the 118-dash rule spans them.
        sb.AppendLine($"{"ID",-14} {"Name",-24} {"Alias",-18} {"Address",-40} ReconnectDelaySec");
        sb.AppendLine(new string('-', 118));
        foreach (var a in atlases)
            sb.AppendLine($"{a.Id,-14} {a.Name,-24} {a.Alias ?? "—",-18} {a.HubUrl ?? "—",-40} {a.ReconnectDelaySeconds}");
        return sb.ToString();
    }

    // ── Host status ───────────────────────────────────────────

    private string GetHostStatus()
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Connector Host Status");
        sb.AppendLine($"- Connector ID:    {_worker.Serial}");
        sb.AppendLine($"- Display name:    {_worker.Name}");
        // Without a primary key there is no target to report. Otherwise TargetStatus supplies the
        // status, or "not tracked" when no Atlas links are registered.
        sb.AppendLine($"- Atlas status:    {(_worker.PrimaryKey is { } primary ? TargetStatus(primary) : "no target configured")}");
        // The "O" round-trip format gives an ISO 8601 timestamp, and null prints "never".
        sb.AppendLine($"- Last handshake:  {_worker.LastHandshakeAt?.ToString("O") ?? "never"}");
        sb.AppendLine();
        sb.AppendLine("## Atlas targets configured");
        // These targets come from the worker's options, not from the ConfigService.Atlases list
        // that ListAtlases reads.
        foreach (var (key, opt) in _worker.Options.Atlases)
            sb.AppendLine($"  - {key}: {opt.HubUrl}");

        // TrimEnd drops the newline after the last target line, or after the blank line when no
        // targets are configured.
        return sb.ToString().TrimEnd();
    }

    /// <summary>The plugin catalog, forwarded from the plugin service.</summary>
    private IReadOnlyDictionary<string, PluginCatalogEntry> catalog => _plugins.Catalog;
}
