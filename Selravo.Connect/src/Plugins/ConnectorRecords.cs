using MediatR;

namespace Selravo.Connect.Plugins;

/// <summary>
/// Immutable facts about one plugin instance the Connector has applied. Held in
/// the served config-state snapshot. Carries no live references — live objects
/// (the loaded module, its assembly + AssemblyLoadContext, the resolved source,
/// the instance itself) live in the Connector's hosting structures, owned by
/// the serialized command path.
/// </summary>
internal sealed class PluginInstanceRecord
{
    public PluginInstanceRecord(
        string instanceId,
        Selravo.Core.Plugins.ModuleBinding<Selravo.Connect.Abstractions.IConnectorPluginModule> binding,
        ConnectorPluginContext context,
        Selravo.Connect.Abstractions.IConnectorPlugin instance,
        string? displayName = null)
    {
        InstanceId  = instanceId;
        Binding     = binding;
        Context     = context;
        Instance    = instance;
        // A blank or whitespace name falls back to the instance id, so DisplayName is never empty
        // when an id is given.
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? instanceId : displayName;
    }

    /// <summary>Stable selection id, assigned at Create and preserved by Edit.</summary>
    public string InstanceId { get; }

    /// <summary>Operator-chosen display name. The Alias, or InstanceId when unset.</summary>
    public string DisplayName { get; }

    public Selravo.Core.Plugins.ModuleBinding<Selravo.Connect.Abstractions.IConnectorPluginModule> Binding { get; }

    public ConnectorPluginContext Context { get; }

    public Selravo.Connect.Abstractions.IConnectorPlugin Instance { get; }
}

/// <summary>
/// Tuning options for <see cref="PluginFileWatcherHostedService"/>.
/// Bound from <c>appsettings.json: PluginManager</c>.
/// </summary>
public sealed class PluginManagerOptions
{
    public string PluginsPath { get; set; } = "Plugins";

    /// <summary>
    /// Time to give a module's <c>DisposeAsync</c> before it is faulted. The
    /// fabric <c>SourceProxy</c>/<c>SourceCore.DisposeAsync</c> already bounds its
    /// own asyncs internally and falls back to <c>Abandon()</c> on timeout, so a
    /// short grace suffices to let those happen.
    /// </summary>
    public TimeSpan DisposeGracePeriod { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Upper bound on a single plugin's full <c>CreateAsync</c> bring-up. A create
    /// that didn't fully deploy within this budget is treated as a fault: its
    /// instance is disposed and the plugin is reported <c>Failed</c>.
    /// </summary>
    public TimeSpan CreateTimeout { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How often the unload watchdog polls a detached <c>AssemblyLoadContext</c> for teardown.
    /// </summary>
    public TimeSpan UnloadWatchdogInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Hard deadline since detach for teardown to reach a terminal state (and therefore
    /// for an unload-wait coordination record to be released). On expiry the load context
    /// is reported <c>TeardownTimedOut</c>; the underlying teardown work is still
    /// authoritative — the deadline only gates terminal plugin status and coordination
    /// release.
    /// </summary>
    public TimeSpan UnloadDeadline { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long to wait for filesystem events to settle after a change before
    /// reloading, so a directory's files are read once per burst.
    /// </summary>
    public TimeSpan FileWatcherDebounce { get; set; } = TimeSpan.FromMilliseconds(500);
}

/// <summary>
/// One published descriptor-routing snapshot. Built off to the side during a
/// plugin mutation and installed by a single reference swap, so the ingestion
/// read path never observes a half-built mapping.
/// </summary>
internal sealed class RoutingSnapshot
{
    public IReadOnlyList<Selravo.Atlas.Shared.Ingestion.DatasourceDescriptor> Descriptors { get; }
    /// <summary>
    /// Exact binding-path lookup. The Empty instance uses ordinal, case-sensitive keys.
    /// </summary>
    public IReadOnlyDictionary<string, Selravo.Connect.Abstractions.IConnectorPlugin> ByBindingPath { get; }
    /// <summary>
    /// Pattern routes for sources that have no exact binding-path entry.
    /// </summary>
    public IReadOnlyList<TemplateRoute> TemplateMatchers { get; }

    public RoutingSnapshot(
        IReadOnlyList<Selravo.Atlas.Shared.Ingestion.DatasourceDescriptor> descriptors,
        IReadOnlyDictionary<string, Selravo.Connect.Abstractions.IConnectorPlugin> byBindingPath,
        IReadOnlyList<TemplateRoute> templateMatchers)
    {
        // The collections are stored as passed, with no copy, so a caller must not mutate them
        // after the snapshot is installed.
        Descriptors = descriptors;
        ByBindingPath = byBindingPath;
        TemplateMatchers = templateMatchers;
    }

    /// <summary>Empty snapshot served before any bring-up lands.</summary>
    public static readonly RoutingSnapshot Empty = new(
        Array.Empty<Selravo.Atlas.Shared.Ingestion.DatasourceDescriptor>(),
        new Dictionary<string, Selravo.Connect.Abstractions.IConnectorPlugin>(StringComparer.Ordinal),
        Array.Empty<TemplateRoute>());
}

/// <summary>
/// OriginalTemplate keeps the template text alongside its compiled Pattern.
/// </summary>
internal sealed record TemplateRoute(
    System.Text.RegularExpressions.Regex Pattern,
    Selravo.Connect.Abstractions.IConnectorPlugin Instance,
    string OriginalTemplate);
