/*
 * Exposes read-only diagnostics about the Bridge host to an agent through Microsoft.Extensions.AI.
 * GetTools wraps nine private methods as AI functions, each with a name and a description. Each
 * method pulls a snapshot from an injected service and renders it as plain text, mostly Markdown
 * sections or fixed-width tables. The sources are the instance projector for egress instances, the
 * supervisor for loaded plugin modules, the plugin service and config writer for schemas and
 * settings, the worker for value-hub connections, and the backfill registry for jobs. Unknown IDs
 * come back as a message string rather than an exception. Target labels, status reasons, job
 * errors and settings JSON are passed through MaskSecrets before they are returned.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Options;
using Selravo.Core.Agent.Abstractions;
using Selravo.Bridge.Api;
using Selravo.Bridge.Backfill;
using Selravo.Bridge.Plugins;

namespace Selravo.Bridge.Infrastructure.Agent;

/// <summary>
/// Tool provider exposing Bridge egress-instance and plugin tools to the agent.
/// </summary>
public sealed class BridgeToolProvider : IToolProvider
{
    private readonly InstanceProjector _instances;
    private readonly BridgeSupervisor _manager;
    private readonly BridgePluginService _plugins;
    private readonly BridgeConfigWriter _config;
    private readonly BackfillJobRegistry _backfills;
    private readonly BridgeWorker _worker;
    private readonly BridgeOptions _options;
    private readonly BridgeInstance _instance;
    /// <summary>
    /// May hold null even though it is declared non-nullable, because the constructor accepts a
    /// missing link; GetHostStatus checks for null before reading Status.
    /// </summary>
    private readonly BridgeAtlasLink _link;

    public string Name => "BridgeToolProvider";

    public BridgeToolProvider(
        InstanceProjector instances,
        BridgeSupervisor manager,
        BridgePluginService plugins,
        BridgeConfigWriter config,
        BackfillJobRegistry backfills,
        BridgeWorker worker,
        IOptions<BridgeOptions> options,
        BridgeInstance instance,
        BridgeAtlasLink? link = null)
    {
        _instances = instances;
        _manager = manager;
        _plugins = plugins;
        _config = config;
        _backfills = backfills;
        _worker = worker;
        // The options value is read once here, so GetHostStatus reports the values that Value
        // returned when this provider was constructed.
        _options = options.Value;
        _instance = instance;
        // The null-forgiving operator only silences the nullable warning; when no link is passed,
        // the field is still null and the host status shows "not tracked".
        _link = link!;
    }

    public IEnumerable<AITool> GetTools()
    {
        // AIFunctionFactory.Create builds each tool's parameter schema from the method signature,
        // and the Description attributes on parameters become the argument descriptions the model
        // sees. A new array is built on every call.
        return new AITool[]
        {
            AIFunctionFactory.Create(ListInstances, "ListInstances",
                "List all configured egress instances with their plugin type, status (Stopped, Starting, Connecting, Running, Connection Fault, Config Fault, Suspended, Stopping) and the reason for it, queue depth, and target."),

            AIFunctionFactory.Create(GetInstance, "GetInstance",
                "Get full details for one egress instance including its plugin binding, target, pump counters, and configured subscriptions."),

            AIFunctionFactory.Create(GetInstanceStatus, "GetInstanceStatus",
                "Get the live status of one egress instance: its status (Stopped, Starting, Connecting, Running, Connection Fault, Config Fault, Suspended, Stopping) and the reason for it, whether the plugin is loaded, and pump queue depth / dropped batches."),

            AIFunctionFactory.Create(GetInstanceSettings, "GetInstanceSettings",
                "Get the settings JSON for an egress instance. Credential-bearing values are masked."),

            AIFunctionFactory.Create(GetInstanceSettingsSchema, "GetInstanceSettingsSchema",
                "Get the property-editor schema (field names, types, descriptions) for an egress instance's plugin type. This is generated from the plugin's own settings class, so it is the reliable answer to whether a field name is real."),

            AIFunctionFactory.Create(ListPlugins, "ListPlugins",
                "List all loaded egress plugin types with display name, description, and instance count."),

            AIFunctionFactory.Create(GetPluginDocumentation, "GetPluginDocumentation",
                "Get the README documentation for an egress plugin type. Always call this before configuring or diagnosing an instance - it is the authoritative source for field names, valid values, and troubleshooting guidance."),

            AIFunctionFactory.Create(GetHostStatus, "GetHostStatus",
                "Get the Bridge host status: identity, the Atlas connection's status (Running, Connecting or Connection Fault, with the reason), per-world value-hub connection states and subscription counts, and egress channel tunables."),

            AIFunctionFactory.Create(ListBackfillJobs, "ListBackfillJobs",
                "List backfill jobs with their status, rows enqueued, time window, and duration. Optionally filter to one egress instance."),
        };
    }

    private string ListInstances()
    {
        IReadOnlyList<EgressInstanceDto> instances = _instances.ProjectAll();
        // An empty projection returns a sentence instead of a header with no rows.
        if (instances.Count == 0)
            return "No egress instances are configured.";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // Negative alignment left-pads each column to a fixed width but never truncates, so a
        // 30-character ID pushes the rest of its row 6 characters to the right.
        sb.AppendLine($"{"ID",-24} {"Type",-30} {"Status",-17} {"Queue",-7} Target");
        sb.AppendLine(new string('-', 110));
        foreach (EgressInstanceDto i in instances)
        {
            sb.AppendLine($"{i.Id,-24} {i.Type,-30} {Core.Plugins.PluginStatusMapper.Label(i.Status.Overall),-17} {i.QueueDepth,-7} {MaskSecrets(i.TargetLabel)}");
            // Reason returns null when there is nothing to explain, and only then is the indented
            // Reason line left out.
            string? reason = Core.Plugins.PluginStatusMapper.Reason(i.Status);
            if (reason != null)
                sb.AppendLine($"    Reason: {MaskSecrets(reason)}");
        }
        return sb.ToString();
    }

    private string GetInstance([Description("The egress instance ID")] string id)
    {
        // Project returns null for an ID it does not know, which yields the not-found message.
        EgressInstanceDto? i = _instances.Project(id);
        if (i == null) return $"Egress instance '{id}' not found.";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"# Egress instance: {i.Id}");
        sb.AppendLine();
        sb.AppendLine("## Configuration");
        sb.AppendLine($"- Type:            {i.Type}");
        sb.AppendLine($"- Target:          {MaskSecrets(i.TargetLabel)}");
        sb.AppendLine($"- Command timeout: {i.CommandTimeout}");
        sb.AppendLine();
        sb.AppendLine("## Runtime");
        sb.AppendLine($"- Status:          {Core.Plugins.PluginStatusMapper.Label(i.Status.Overall)}");
        string? reason = Core.Plugins.PluginStatusMapper.Reason(i.Status);
        if (reason != null)
            sb.AppendLine($"- Reason:          {MaskSecrets(reason)}");
        // A null or empty directory name means no plugin directory is bound, and it is shown as
        // "not loaded".
        sb.AppendLine($"- Plugin dir:      {(string.IsNullOrEmpty(i.DirectoryName) ? "not loaded" : i.DirectoryName)}");
        sb.AppendLine($"- Binding version: {i.BindingVersion}");
        sb.AppendLine();
        sb.AppendLine("## Pump");
        // Printed as depth over capacity, for example "12 / 1000", so the reader can judge how
        // close the pump channel is to full.
        sb.AppendLine($"- Queue depth:     {i.QueueDepth} / {i.ChannelCapacity}");
        sb.AppendLine($"- Dropped batches: {i.DroppedBatches}");
        sb.AppendLine($"- Backpressure:    {i.Backpressure}");
        sb.AppendLine();
        // FormatSubscriptions returns text without a trailing newline; AppendLine adds one, and
        // the TrimEnd below removes it again.
        sb.AppendLine(FormatSubscriptions(i.Subscriptions));

        return sb.ToString().TrimEnd();
    }

    private string GetInstanceStatus([Description("The egress instance ID")] string id)
    {
        EgressInstanceStatusDto? s = _instances.ProjectStatus(id);
        if (s == null) return $"Egress instance '{id}' not found.";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"## Status: {s.Id}");
        sb.AppendLine($"- Type:          {s.Type}");
        sb.AppendLine($"- Status:        {Core.Plugins.PluginStatusMapper.Label(s.Status.Overall)}");
        string? reason = Core.Plugins.PluginStatusMapper.Reason(s.Status);
        if (reason != null)
            sb.AppendLine($"- Reason:        {MaskSecrets(reason)}");
        sb.AppendLine($"- Plugin:        {(s.PluginLoaded ? "loaded" : "not loaded")}");
        // The plugin binding is optional on the status DTO; when it is absent, a single
        // explanatory line replaces the type and directory lines.
        if (s.Plugin != null)
        {
            sb.AppendLine($"- Plugin type:   {s.Plugin.TypeName}");
            sb.AppendLine($"- Plugin dir:    {s.Plugin.DirectoryName}");
        }
        else
        {
            sb.AppendLine("- No plugin binding is materialised for this instance.");
        }
        // The backpressure mode is shown in parentheses after depth and capacity, which saves a
        // separate line compared with GetInstance.
        sb.AppendLine($"- Queue depth:   {s.Pump.QueueDepth} / {s.Pump.ChannelCapacity} ({s.Pump.Backpressure})");
        sb.AppendLine($"- Dropped:       {s.Pump.DroppedBatches}");
        sb.AppendLine();
        sb.AppendLine(FormatSubscriptions(s.Subscriptions));

        return sb.ToString().TrimEnd();
    }

    private async Task<string> GetInstanceSettings(
        [Description("The egress instance ID")] string id,
        CancellationToken cancellationToken = default)
    {
        // Resolve credential-bearing keys from the plugin schema.
        IReadOnlySet<string> secretKeys =
            await _plugins.SecretKeysForInstanceAsync(_config, id, cancellationToken);
        // The secret keys must be resolved first, because the config writer uses them to mask
        // those values inside the JSON. MaskSecrets then runs a second, text-based pass over the
        // result. A null or whitespace result is reported as no stored settings.
        string? settings = await _config.GetInstanceSettingsAsJsonAsync(id, cancellationToken, secretKeys);
        return string.IsNullOrWhiteSpace(settings)
            ? $"No settings stored for egress instance '{id}'."
            : $"Settings for '{id}' (credential values masked):\n```json\n{MaskSecrets(settings)}\n```";
    }

    private string GetInstanceSettingsSchema([Description("The egress instance ID")] string id)
    {
        // The schema is keyed by plugin type, so the instance is projected first to learn its
        // Type; an unknown ID stops here before any schema lookup.
        EgressInstanceDto? i = _instances.Project(id);
        if (i == null) return $"Egress instance '{id}' not found.";

        string? schema = _plugins.GetSchema(i.Type);
        // GetSchema returning null means no schema exists for the type, and the reply tells the
        // model so instead of giving it an empty block.
        if (schema == null)
            return $"No settings schema found for plugin type '{i.Type}'. The plugin may not expose a settings POCO.";

        return $"Settings schema for '{i.Type}':\n```json\n{schema}\n```";
    }

    private string ListPlugins()
    {
        IReadOnlyList<LoadedModule> loaded = _manager.GetLoadedModules();
        // With no modules loaded, the reply names the likely cause instead of printing an empty
        // table.
        if (loaded.Count == 0)
            return "No egress plugins loaded. Check that plugin assemblies are present in the plugins directory.";

        // Counts instances per plugin type using ordinal comparison and skips instances with an
        // empty type. For example, types MQTT, MQTT and "" produce the single entry MQTT=2.
        Dictionary<string, int> instanceCounts = _instances.ProjectAll()
            .Where(i => !string.IsNullOrEmpty(i.Type))
            .GroupBy(i => i.Type, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"{"TypeName",-36} {"Display Name",-28} {"Instances",-10} Description");
        sb.AppendLine(new string('-', 100));
        foreach (LoadedModule s in loaded)
        {
            // TryGetValue leaves count at 0 for a loaded module that no instance uses, so those
            // modules still appear with 0.
            instanceCounts.TryGetValue(s.TypeName, out int count);
            // A null display name or description is rendered as "-" so the columns stay aligned.
            sb.AppendLine($"{s.TypeName,-36} {s.DisplayName ?? "-",-28} {count,-10} {s.Description ?? "-"}");
        }
        return sb.ToString();
    }

    private string GetPluginDocumentation([Description("Egress plugin type name, e.g. Microsoft.SqlServer, MQTT")] string type)
    {
        // The type is matched case-insensitively against supervisor statuses and the first match
        // wins, so "mqtt" finds a status named "MQTT".
        PluginStatus? status = _manager.GetStatuses()
            .FirstOrDefault(s => string.Equals(s.TypeName, type, StringComparison.OrdinalIgnoreCase));
        // Plugin directories are looked up under a "Plugins" folder next to the application
        // binaries.
        string pluginsRoot = Path.Combine(AppContext.BaseDirectory, "Plugins");
        // First choice is the README in the directory recorded on the plugin status; it is used
        // only if that file exists.
        if (status != null && !string.IsNullOrEmpty(status.DirectoryName))
        {
            string readmePath = Path.Combine(pluginsRoot, status.DirectoryName, "README.md");
            if (File.Exists(readmePath))
                return File.ReadAllText(readmePath);
        }

        if (Directory.Exists(pluginsRoot))
        {
            foreach (string dir in Directory.GetDirectories(pluginsRoot))
            {
                // Fallback match on the last dot-separated segment of the type.
                // "Microsoft.SqlServer" matches any directory whose name contains "SqlServer",
                // ignoring case. The first directory in enumeration order that has a README wins.
                // An empty type gives an empty segment, which every directory name contains.
                if (Path.GetFileName(dir).Contains(type.Split('.').Last(), StringComparison.OrdinalIgnoreCase))
                {
                    string readmePath = Path.Combine(dir, "README.md");
                    if (File.Exists(readmePath))
                        return File.ReadAllText(readmePath);
                }
            }
        }

        // When nothing matches, the reply lists the loaded type names so the model can retry with
        // a valid one.
        string available = _manager.GetLoadedModules().Count > 0
            ? string.Join(", ", _manager.GetLoadedModules().Select(m => m.TypeName))
            : "none loaded";

        return $"No documentation found for egress plugin type '{type}'. Available plugins: {available}.";
    }

    private string GetHostStatus()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();

        sb.AppendLine("## Bridge Host Status");
        sb.AppendLine($"- Bridge ID:      {_instance.Serial}");
        sb.AppendLine($"- Display name:   {_instance.Name}");
        // A null base URL is shown as "not set" rather than as an empty value.
        sb.AppendLine($"- Atlas server:   {_options.AtlasServerBaseUrl ?? "not set"}");
        // A null link is shown as "not tracked"; otherwise the mapper condenses the link status
        // into one summary string.
        sb.AppendLine($"- Atlas status:   {(_link == null ? "not tracked" : Core.Plugins.PluginStatusMapper.Summary(_link.Status))}");
        sb.AppendLine($"- Channel:        capacity {_options.ChannelCapacity}, backpressure {_options.BackpressureMode}");
        sb.AppendLine();

        sb.AppendLine("## Value-hub connections");
        // The connection statuses are materialised once so they can be counted and then iterated
        // without asking the worker again.
        List<ConnectionStatus> connections = _worker.GetConnectionStatuses().ToList();
        if (connections.Count == 0)
        {
            sb.AppendLine("  (none - Bridge is not subscribed to any world)");
        }
        else
        {
            sb.AppendLine($"  {"Branch",-20} {"Domain",-24} {"Subs",-6} {"Held",-6} State");
            foreach (ConnectionStatus c in connections)
                sb.AppendLine($"  {c.Branch,-20} {c.Domain,-24} {c.SubscriptionCount,-6} {c.HeldRows,-6} {c.State}");
        }

        return sb.ToString().TrimEnd();
    }

    private string ListBackfillJobs([Description("Egress instance ID to filter by. Leave empty for all jobs.")] string? instanceId = null)
    {
        IEnumerable<BackfillJobState> jobs = _backfills.GetStatuses().AsEnumerable();
        // Filtering applies only to a non-blank ID, using an exact, case-sensitive match; blank or
        // null input lists every job.
        if (!string.IsNullOrWhiteSpace(instanceId))
            jobs = jobs.Where(j => string.Equals(j.InstanceId, instanceId, StringComparison.Ordinal));

        // Newest jobs come first, ordered by their start time in UTC ticks.
        List<BackfillJobState> result = jobs.OrderByDescending(j => j.StartedUtcTicks).ToList();
        if (result.Count == 0)
        {
            // The empty message depends on whether a filter was applied, so the model can tell "no
            // jobs at all" apart from "none for this instance".
            return string.IsNullOrWhiteSpace(instanceId)
                ? "No backfill jobs have been started."
                : $"No backfill jobs for egress instance '{instanceId}'.";
        }

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"{"Job",-38} {"Instance",-20} {"Subscription",-22} {"Status",-11} {"Rows",-10} Duration");
        sb.AppendLine(new string('-', 120));
        foreach (BackfillJobState j in result)
        {
            sb.AppendLine($"{j.JobId,-38} {j.InstanceId,-20} {j.SubscriptionName,-22} {j.Status,-11} {j.RowsEnqueued,-10} {j.DurationMs} ms");
            // Job errors can quote connection details, so they are masked before being shown on
            // the indented line.
            if (!string.IsNullOrEmpty(j.Error))
                sb.AppendLine($"    error: {MaskSecrets(j.Error)}");
        }
        sb.AppendLine();
        sb.AppendLine("Window times are UTC ticks on each job; a job still running reports elapsed-so-far as its duration.");
        return sb.ToString();
    }

    /// <summary>
    /// Renders a subscriptions section. With none, it returns a heading plus a note that the
    /// instance receives no rows. Otherwise, the heading carries the count, and each subscription
    /// gets a block where the type, instance and property URIs appear only when non-empty. Trailing
    /// whitespace is trimmed.
    /// </summary>
    private static string FormatSubscriptions(IReadOnlyList<EgressSubscriptionDto> subscriptions)
    {
        if (subscriptions.Count == 0)
            return "## Subscriptions\n  (none configured - this instance will never receive rows)";

        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.AppendLine($"## Subscriptions ({subscriptions.Count})");
        foreach (EgressSubscriptionDto s in subscriptions)
        {
            sb.AppendLine($"  - {s.Name}");
            sb.AppendLine($"      branch/domain: {s.Branch} / {s.Domain}   mode: {s.Mode}");
            if (!string.IsNullOrEmpty(s.TypeUri)) sb.AppendLine($"      type:     {s.TypeUri}");
            if (!string.IsNullOrEmpty(s.InstanceUri)) sb.AppendLine($"      instance: {s.InstanceUri}");
            if (!string.IsNullOrEmpty(s.PropertyUri)) sb.AppendLine($"      property: {s.PropertyUri}");
            sb.AppendLine($"      emitFullRow: {s.EmitFullRow}   includeWatermarks: {s.IncludeWatermarks}");
            // Plugin-specific fields go on one destination line, which is omitted when
            // FormatDestination finds none.
            string? destination = FormatDestination(s.Details);
            if (destination != null) sb.AppendLine($"      destination: {destination}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Renders plugin-specific subscription details from the opaque
    /// object, or <c>null</c> when there are none. The common core fields are rendered
    /// on their own lines above, so they are skipped here.
    /// </summary>
    private static string? FormatDestination(System.Text.Json.JsonElement? details)
    {
        // A missing value, or any JSON kind other than an object, such as an array or a string,
        // yields no destination line.
        if (details is not System.Text.Json.JsonElement d
            || d.ValueKind != System.Text.Json.JsonValueKind.Object)
            return null;

        // Fields already printed as core lines are skipped, and each remaining property becomes
        // name=value using JsonElement text. For example, {"mode":"x","table":"Rows","batch":50}
        // renders as "table=Rows, batch=50".
        var parts = d.EnumerateObject()
            .Where(p => !CoreSubscriptionFieldNames.Contains(p.Name))
            .Select(p => $"{p.Name}={p.Value}")
            .ToList();
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// The comparison ignores case, so "TypeUri" and "typeUri" are both skipped. The names mirror
    /// the core fields that FormatSubscriptions prints on its own lines.
    /// </summary>
    private static readonly HashSet<string> CoreSubscriptionFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "branch", "domain", "mode", "typeUri", "instanceUri", "propertyUri", "emitFullRow", "includeWatermarks",
    };

    /// <summary>
    /// All masking goes through the shared core masker, so this provider applies the same masking
    /// rules as other tool output that uses it.
    /// </summary>
    internal static string MaskSecrets(string? text)
        => Core.Agent.Tools.ToolOutputSecretMasker.Mask(text);
}
