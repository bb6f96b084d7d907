using System.Text.Json;
using Selravo.Core.Logging.Streaming;
using Selravo.Core.UI.Contracts;

namespace Selravo.Bridge.Api;

/// <summary>
/// An identity of the process: the bridge id, the versions it runs under, and who operates
/// it. Wire shapes for the ops an operator consumes (S08): the <c>/fragments/status</c>
/// JSON snapshot and <c>/fragments/logs</c> (Bridge.md 2.11.5, 2.11.8). Timestamps travel as
/// UTC; the console renders local time and pairs "HH:mm:ss" with the full UTC string as a
/// tooltip.
/// </summary>
public sealed class HostInfoDto
{
    /// <summary>The immutable bridge id, printed in every log line (Bridge.md 2.12).</summary>
    public required string BridgeId { get; init; }

    /// <summary>The operator's display name; empty means unset, and the console falls back to the code.</summary>
    public required string DisplayName { get; init; }

    /// <summary>The configured primary Atlas endpoint, or null when unknown.</summary>
    public required string? AtlasServerBaseUrl { get; init; }

    /// <summary>Every egress pump's channel capacity - the point at which backpressure begins.</summary>
    public required int ChannelCapacity { get; init; }

    /// <summary>The configured BackpressureMode's name ("Wait"): what a pump does on a full channel.</summary>
    public required string BackpressureMode { get; init; }

    /// <summary>Assembly version of the host, for "which build is this".</summary>
    public string? Version { get; init; }

    /// <summary>The framework version the process runs under, the same string the console header shows.</summary>
    public string? Runtime { get; init; }

    /// <summary>Process start, UTC; null when unknown.</summary>
    public DateTime? UptimeStartUtc { get; init; }
}

/// <summary>
/// One UA link usage's connection state as the watchdog sees it, with the held-row count
/// when the link holds history. States are finite enumerations: Connected,
/// ConnectedHistoryUnavailable, Reconnecting, Stale (Bridge.md 2.11.5).
/// </summary>
public sealed class ConnectionStatusDto
{
    /// <summary>The namespace branch the link serves; empty for a link that spans the namespace.</summary>
    public required string Branch { get; init; }

    /// <summary>The domain partition the link reads from.</summary>
    public required string Domain { get; init; }

    /// <summary>Live subscriptions multiplexed over this link - how many branches share one session and watchdog.</summary>
    public required int SubscriptionCount { get; init; }

    /// <summary>ua_connection_state - Connected, ConnectedHistoryUnavailable, Reconnecting, or Stale.</summary>
    public required string State { get; init; }

    /// <summary>The held history-row count; zero when the link holds no subscribed-source history.</summary>
    public int HeldRows { get; init; }
}

/// <summary>
/// One plugin instance's loaded state as the manager reports it. An instance the manager has
/// no record of is "appeared but not loaded" and has no row here (Bridge.md 2.11.6.3).
/// </summary>
public sealed class PluginStatusDto
{
    /// <summary>The instance identity from the settings file (2.10.9.2).</summary>
    public required string InstanceId { get; init; }

    /// <summary>The type the plugin module declares (2.10.9.1).</summary>
    public required string TypeName { get; init; }

    /// <summary>The instance's own folder under plugins/, the key to its .w, .manifest.json, and bindings.json.</summary>
    public required string DirectoryName { get; init; }

    /// <summary>Counts reloads per instance (2.10.11.9); the console uses it to know a reload completed.</summary>
    public required long BindingVersion { get; init; }

    /// <summary>The instance's lifecycle status, as the console renders it.</summary>
    public required PluginInstanceStatus Status { get; init; }

    /// <summary>The instance's live bounded subscriptions.</summary>
    public required int SubscriptionCount { get; init; }
}

/// <summary>
/// One egress pump's queue state; InstanceId identifies the plugin instance the pump serves.
/// </summary>
public sealed class PumpStatusDto
{
    /// <summary>The owning plugin instance's id; carries the "db:" / "lake:" prefix convention intact.</summary>
    public required string InstanceId { get; init; }

    /// <summary>The pump's current queue depth.</summary>
    public required int QueueDepth { get; init; }

    /// <summary>Batches the pump dropped under drop-and-count backpressure.</summary>
    public required long DroppedBatches { get; init; }

    /// <summary>Batches that could not be shipped even after a whole-batch fallback; zero is healthy (S09.5).</summary>
    public required long UnshippableBatches { get; init; }
}

/// <summary>One module gate still waiting on its collectible context to die (2.10.3.10).</summary>
public sealed class UnloadingContextStatusDto
{
    /// <summary>Informational - the context's collectible name, for correlating with runtime diagnostics.</summary>
    public required string Name { get; init; }

    /// <summary>Seconds since the context was abandoned; a context not collected for long is leaking.</summary>
    public required double AgeSeconds { get; init; }

    /// <summary>The plugin instance the context belongs to; null when it cannot be recovered.</summary>
    public string? InstanceId { get; init; }

    /// <summary>The context's reload generation; higher than the module's means a retry is pending.</summary>
    public required long Generation { get; init; }

    /// <summary>False once the context has been collected - the list lags real memory by one pump cadence.</summary>
    public bool IsAlive { get; init; }
}

/// <summary>
/// The operator's point-in-time status snapshot: host identity, UA connections with live
/// state, plugins with their load state, pump health, contexts still unloading, and for a
/// hybrid host the Atlas instance's lifecycle (Bridge.md 2.11.5).
/// Intentionally excluded: every secret key in settings.json, the diagnostic switches beyond
/// the one log gate, and host runtime internals unrelated to operator decisions.
/// </summary>
public sealed class StatusSnapshotDto
{
    /// <summary>The process identity: bridge id, display name, versions, and uptime.</summary>
    public required HostInfoDto Host { get; init; }

    /// <summary>Every UA link usage by state ("finite enumerations": Connected, ConnectedHistoryUnavailable, Reconnecting, Stale).</summary>
    public required IReadOnlyList<ConnectionStatusDto> Connections { get; init; }

    /// <summary>Every plugin instance the host has a record of, loaded or not, with its load state.</summary>
    public required IReadOnlyList<PluginStatusDto> Plugins { get; init; }

    /// <summary>Pump health for every live plugin instance's pump.</summary>
    public required IReadOnlyList<PumpStatusDto> Pumps { get; init; }

    /// <summary>Old-generation module contexts still awaiting collection (2.10.3.10).</summary>
    public required IReadOnlyList<UnloadingContextStatusDto> UnloadingContexts { get; init; }

    /// <summary>The hosted single Atlas instance's lifecycle; null on an Ingress-only bridge.</summary>
    public PluginInstanceStatus? Atlas { get; init; }
}

/// <summary>
/// One egress subscription as an operator reads it: quadruple, mode, and its bounded
/// state. Mirrors the subscription endpoint's body, with state added (2.11.13.1).
/// </summary>
public sealed class EgressSubscriptionDto
{
    /// <summary>The instance-owned tracking identity the admin-layer removal endpoint takes.</summary>
    public required string Id { get; init; }

    /// <summary>An optional human label; falls back to quadruple + id.</summary>
    public required string Name { get; init; }

    /// <summary>The namespace branch the subscription reads; empty for the namespace root.</summary>
    public required string Branch { get; init; }

    /// <summary>The namespace domain the subscription reads; empty when unconstrained.</summary>
    public required string Domain { get; init; }

    /// <summary>Sample or HistoryAndSample, matching the subscription endpoint (2.11.13.1).</summary>
    public required string Mode { get; init; }

    /// <summary>The TypeRef's runtime path - the property's type identity.</summary>
    public string? TypeUri { get; init; }

    /// <summary>The InstanceRef's runtime path; empty for a collection reference.</summary>
    public string? InstanceUri { get; init; }

    /// <summary>The PropertyRef's name; null for a TypeRef (2.11.13.1).</summary>
    public string? PropertyUri { get; init; }

    /// <summary>Per-item: true for a full row, false for a delta; collection items need not agree (2.11.13.1).</summary>
    public required bool EmitFullRow { get; init; }

    /// <summary>The subscription's IncludeWatermarks flag (2.11.13.1).</summary>
    public required bool IncludeWatermarks { get; init; }

    /// <summary>The namespace states the path may surface, as raw JSON - the payload of its "browseChildren" verb; null when the inspection could not run (2.11.13.4).</summary>
    public JsonElement? Details { get; init; }

    /// <summary>active, failed, or recovering; maps to the host's indicator vocabulary (2.11.5.4).</summary>
    public required string State { get; init; }
}

/// <summary>
/// One plugin instance's whole egress state in a single row (2.11.13.1): its declared
/// identity, its current subscriptions, and its pump health.
/// </summary>
public sealed class EgressInstanceDto
{
    /// <summary>The instance id - "db:<name>" for the database egress, "lake:<name>" for the lake egress (2.11.4.4).</summary>
    public required string Id { get; init; }

    /// <summary>The instance's upsert key: the table name for the database egress, the dataset name for the lake egress.</summary>
    public required string Name { get; init; }

    /// <summary>Free text; empty when unset.</summary>
    public string? Description { get; init; }

    /// <summary>The built-in plugin type name, for example DatabaseEgressPlugin or LakeEgressPlugin, as declared in the egress settings document.</summary>
    public required string Type { get; init; }

    /// <summary>The document's explicit enabled flag - disabled is a configuration fact, not a runtime failure state (2.11.5.4).</summary>
    public required bool Enabled { get; init; }

    /// <summary>The declared namespace branch; empty when the instance declares NamespaceFilter.Branch = null.</summary>
    public required string Branch { get; init; }

    /// <summary>The declared namespace domain; null when declared as the wildcard in settings.</summary>
    public required string Domain { get; init; }

    /// <summary>disabled, compile_error, unrecoverable, unavailable, contract_incompatible, reloading, failed, or active.</summary>
    public required PluginInstanceStatus Status { get; init; }

    /// <summary>The egress database connection string; explicit null when the instance declares none (own-fallback instance - 2.10.12.1).</summary>
    public required string? ConnectionString { get; init; }

    /// <summary>The configured textual target identifier the instance reports; null when it cannot be recovered.</summary>
    public required string? TargetLabel { get; init; }

    /// <summary>The effective command timeout (a single command's ceiling) as the TimeSpan's string form; null when the instance does not report one.</summary>
    public required string? CommandTimeout { get; init; }

    /// <summary>What the plugin does when its pump channel fills (Wait or DropAndCount).</summary>
    public required string Backpressure { get; init; }

    /// <summary>The pump channel capacity, the point at which Backpressure takes effect; -1 when the instance does not report one.</summary>
    public required int ChannelCapacity { get; init; }

    /// <summary>Items waiting in the bounded channel; tip-only acks persist every delivered item as its own micro-batch, so on a db instance this reads near zero even while the plugin falls behind (2.10.7.4).</summary>
    public required int QueueDepth { get; init; }

    /// <summary>Items DropAndCount overflow has discarded since the pump started; -1 when the instance does not report one.</summary>
    public required long DroppedBatches { get; init; }

    /// <summary>The instance's own folder under plugins/, the key to its .w, .manifest.json, and bindings.json files.</summary>
    public required string DirectoryName { get; init; }

    /// <summary>Counts reloads of this instance's .w since the manager started (2.10.11.9).</summary>
    public required long BindingVersion { get; init; }

    /// <summary>Why the plugin is not loaded (2.10.3.11): compile_error, unrecoverable, unavailable, contract_incompatible, or disabled. Omitted when loaded.</summary>
    public string? Issue { get; init; }

    /// <summary>Every current-shape subscription this instance owns, from its declared TableSpec columns and pump channel - no plugin source involved (2.10.3.13).</summary>
    public required IReadOnlyList<EgressSubscriptionDto> Subscriptions { get; init; }
}

/// <summary>Identity and reload count of the loaded egress module (2.11.13.1).</summary>
public sealed class EgressPluginInfoDto
{
    /// <summary>The type the plugin module declares (2.10.9.1).</summary>
    public required string TypeName { get; init; }

    /// <summary>The instance's own folder under plugins/, the key to its .w, .manifest.json, and bindings.json files.</summary>
    public required string DirectoryName { get; init; }

    /// <summary>Counts reloads of this instance's .w since the manager started (2.10.11.9) - a console-side edit's save has demonstrably taken effect once the value advances.</summary>
    public required long BindingVersion { get; init; }
}

/// <summary>
/// An instance's pump: current queue depth, drop count, and the channel's declared bounds
/// and backpressure policy. Still-alive context generations are intentionally excluded - a
/// machine-wide concern, surfaced by the host's own status snapshot (2.11.5) rather than
/// per instance.
/// </summary>
public sealed class EgressPumpDto
{
    /// <summary>Items waiting in the bounded queue; a climbing depth means egress is falling behind.</summary>
    public required int QueueDepth { get; init; }

    /// <summary>Drop-and-count overflow's cumulative drop counter; always zero under backpressure mode.</summary>
    public required long DroppedBatches { get; init; }

    /// <summary>Batches that could not be shipped even after a whole-batch fallback; the default sink owns the counter so all egress types report identically (S09.5). Zero is healthy.</summary>
    public required long UnshippableBatches { get; init; }

    /// <summary>The channel's stated bound (2.10.7.4) - the point at which backpressure takes effect.</summary>
    public required int ChannelCapacity { get; init; }

    /// <summary>The instance's configured behavior when that bound is reached: Wait or DropAndCount.</summary>
    public required string Backpressure { get; init; }
}

/// <summary>The instance's declared sources and, when loaded, its plugin and pump (2.11.13.1).</summary>
public sealed class EgressInstanceStatusDto
{
    /// <summary>The instance id (2.11.13.1).</summary>
    public required string Id { get; init; }

    /// <summary>The instance's upsert key: the table name for the database egress, the dataset name for the lake egress.</summary>
    public required string Name { get; init; }

    /// <summary>Free text; empty when unset (2.11.13.1).</summary>
    public string? Description { get; init; }

    /// <summary>The built-in plugin type name, e.g. DatabaseEgressPlugin or LakeEgressPlugin (2.11.13.1).</summary>
    public required string Type { get; init; }

    /// <summary>The EgressInstance's enabled flag (2.11.13.1).</summary>
    public required bool Enabled { get; init; }

    /// <summary>disabled, compile_error, etc.; active only when the pump is alive and subscriptions registered (2.11.5.4).</summary>
    public required PluginInstanceStatus Status { get; init; }

    /// <summary>The empty part matches every branch; null means undeclared, and loading fails (2.8.8).</summary>
    public required string Branch { get; init; }

    /// <summary>Empty matches every domain; null means undeclared, and loading fails (2.8.8).</summary>
    public required string Domain { get; init; }

    /// <summary>The resolved database/lake coordinate the instance reports, e.g. "my_table" or "my_dataset"; null when the plugin does not implement IEgressPluginInfo.</summary>
    public required string? TargetLabel { get; init; }

    /// <summary>The instance's connection string, or an empty string when it declares none (own-fallback) or does not reply.</summary>
    public required string? ConnectionString { get; init; }

    /// <summary>The instance's effective command timeout, or an empty string when it does not reply.</summary>
    public required string? CommandTimeout { get; init; }

    /// <summary>The loaded module - type, directory, and reload counter; used by the console to tell whether its own saved edit has actually reloaded (2.10.11.9).</summary>
    public EgressPluginInfoDto? Plugin { get; init; }

    /// <summary>Pump queue depth, drop count, and configured bounds; null when the plugin is not loaded (2.10.7.4).</summary>
    public required EgressPumpDto? Pump { get; init; }

    /// <summary>Whether the plugin module is currently loaded - false for compile_error, unavailable, etc. (2.10.3.11).</summary>
    public required bool PluginLoaded { get; init; }

    /// <summary>Whether the plugin module implements ITestablePlugin (2.10.9.9) - the console's capability probe for the test action, advertised rather than inferred so a valid connection string never guesses the plugin at the other end.</summary>
    public required bool SupportsTest { get; init; }

    /// <summary>The instance's current supported subscriptions, from its declared TableSpec columns and pump channel - no plugin source involved (2.10.3.13) - and the starting point for the Sources card before the live /instances/{id} snapshot arrives (2.11.13.1).</summary>
    public required IReadOnlyList<EgressSubscriptionDto> Subscriptions { get; init; }
}

/// <summary>
/// One recent log frame for the console's viewer: structured fields, not a rendered string,
/// so the console colors the level independently (2.11.8). Messages have already been
/// sanitized of control and ANSI bytes and bounded by the host's sanitizing pipeline, which
/// is what makes copy/paste safe.
/// </summary>
public sealed class LogEventDto
{
    /// <summary>The log frame's level; the console colors it independently of the message.</summary>
    public required string Level { get; init; }

    /// <summary>When the frame was written; UTC; the console renders local time.</summary>
    public required string Timestamp { get; init; }

    /// <summary>The log source frames filter on; null when the logger did not report one.</summary>
    public string? Source { get; init; }

    /// <summary>The frame's already sanitized, bounded message text.</summary>
    public required string Message { get; init; }
}
