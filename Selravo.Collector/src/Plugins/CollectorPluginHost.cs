using Selravo.Collector.Abstractions;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Historian.Shared;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selravo.Collector.Plugins;

/// <summary>
/// <see cref="ICollectorPluginModule"/> plugin-directory host (plugins spec). Plugin DLLs
/// are native collector plugins implementing the extension-point interfaces with a
/// <c>MessagePackObject</c> settings type tagged with a [SettingsType]
/// index. Hosted as a singleton for the life of the host; the management operations and
/// the file watcher act on it. Status (Loaded vs Disabled vs Errored, reason,
/// timestamps) is managed here, separate from enabled-state configuration.
/// All the contract machinery (enumerate, isolated per-directory load, stable-type
/// binding, cycle-safe init/dispose/disable) lives in the shared core host
/// (<see cref="PluginHost{TModule}"/>). This subclass supplies the type-name extractor,
/// the collector shared set (narrows the host tree: the collector
/// does not supply the historian abstractions and client, so only the two
/// compiler-synthesized MessagePack framework assemblies are added), and the
/// ReconcileAsync host seam: re-publish the collectors QueryBuilder
/// catalog from whatever bindings reconciled.
/// </summary>
public sealed class CollectorPluginHost : IAsyncDisposable
{
	/// <summary>
	/// All loading, binding and unloading is delegated to this core host; this class only narrows
	/// what the reconcile seam publishes and merges in-process modules.
	/// </summary>
	private readonly PluginHost<ICollectorPluginModule> _host;
	/// <summary>
	/// Guards DisposeAsync so the core host is disposed at most once.
	/// </summary>
	private bool _disposed;

	// The framework set the collector host tree does NOT supply: the core frameworks plus
	// MessagePack.Annotations (settings type compilation). Everything else (the collector.Abstractions facade with its
	// collector-owned types (several are public and reference cores
	// query types - so the host tree must resolve
	// them; core.Logging.Streaming is the agent infrastructure tree;
	// Microsoft.Extensions.Configuration.Abstractions is the
	// ConfigureServices surface the host tree carries too) is
	// supplied by the parent context.
	private static readonly IReadOnlyList<string> SharedAssemblies = new List<string> { "Selravo.Collector.Abstractions", "Selravo.Historian.Shared", "MessagePack.Annotations" }.Concat (PluginFrameworkAssemblies.All).ToArray ();

	// Collector wiring handed in at construction: the catalog-republish hook and the in-use probe (defaults:
	// no-op hook / never in use). Reconcile callbacks receive the reconciled type names.
	private Func<IReadOnlyList<string>, CancellationToken, Task> _onModulesReconciled = (_, _) => Task.CompletedTask;

	// In-use probe for the module the primitive asks about. Collector module modules are load-bearing (webhook
	// ingest / auth), so production MUST supply a lease-book probe wired here at-construction: an in-use module's new
	// generation is torn down and disabled instead of swapped, keeping the superseded generation the callers in practice
	// still hold - but the default
	// stays fail-open (never in use): data collection must not break on a transient stat test.
	private Func<ICollectorPluginModule, bool> _isModuleInUse = _ => false;

	// The plugin directory a reload declared (management/watcher
	// per-directory flow), captured per reload in an AsyncLocal so the
	// shared core only ever sees the existing whole-set reconcile seams.
	// Needed for the directory heal (the publish half) after a co-tenant
	// module failed: per-directory so a partially failed
	// directory-level apply list (multi-module agreement) and
	// whole-set reload never retire the wrong tenant's faulted orphans.
	private readonly AsyncLocal<string?> _reloadingDirectory = new ();

	// In-process modules registered directly with the host (not discovered from a plugin directory).
	private readonly Dictionary<string, ICollectorPluginModule> _inProcessModules = new (StringComparer.Ordinal);

	/// <summary>
	/// Constructs the host, wiring shared framework assemblies, watchdog options, and a logger factory for module fault isolation.
	/// </summary>
	public CollectorPluginHost (IOptions<CollectorPluginHostOptions> options, ILoggerFactory loggerFactory)
	{
		// Only these four options are copied to the core; any other setting on the collector
		// options never reaches the core host.
		var o = options.Value;
		var coreOptions = new PluginHostOptions
		{
			PluginsPath = o.PluginsPath,
			UnloadWatchdogInterval = o.UnloadWatchdogInterval,
			UnloadDeadline = o.UnloadDeadline,
			FileWatcherDebounce = o.FileWatcherDebounce
		};
		// Republish from whatever bindings reconciled, narrowed to the affected directory set a
		// per-directory reload declared (whole-set reconciles leave the capture null = whole set).
		_host = new PluginHost<ICollectorPluginModule> (
			coreOptions,
			SharedAssemblies,
			async (reloaded, ct) =>
			{
				// Read inside the callback, so it sees the directory set by
				// ReloadPluginDirectoryAsync on the same async flow; null means a whole-set
				// reconcile and no filtering.
				string? directory = _reloadingDirectory.Value;
				// Directory names are compared case-insensitively, so "Foo" and "foo" select the
				// same bindings.
				string[] types = reloaded.Current
					.Where (b => directory is null || string.Equals (b.DirectoryName, directory, StringComparison.OrdinalIgnoreCase))
					.Select (b => b.TypeName)
					.ToArray ();
				// Reads the field at call time, so hooks set later through SetReconcileHooks are
				// the ones invoked.
				await _onModulesReconciled (types, ct).ConfigureAwait (false);
			},
			// The core consults this probe before swapping or retiring a binding's module.
			binding => _isModuleInUse (binding.Module),
			loggerFactory);
	}

	/// <summary>
	/// Wires the collector's catalog-republish seam and the in-use probe consulted before
	/// swapping or closing a module a reload/disable would otherwise retire. Production MUST supply the lease-book
	/// probe: an in-use module's new generation is torn down and disabled instead of swapped, keeping the superseded
	/// generation the callers in practice still hold. Call once at-construction, before
	/// the first reconcile; the defaults (no-op hook, never in use) keep fail-open behavior.
	/// </summary>
	public void SetReconcileHooks (Func<IReadOnlyList<string>, CancellationToken, Task> onModulesReconciled, Func<ICollectorPluginModule, bool> isModuleInUse)
	{
		// Plain field writes with no synchronization; a reconcile already running may still use
		// the previous delegates.
		_onModulesReconciled = onModulesReconciled;
		_isModuleInUse = isModuleInUse;
	}

	/// <summary>
	/// The version of the binding currently serving <paramref name="typeName"/>, or 0 when none is bound.
	/// </summary>
	public long GetBindingVersion (string typeName)
	{
		// 0 doubles as "not bound", so callers cannot tell a missing binding from a binding whose
		// version is 0.
		return _host.TryGetBinding (typeName, out var binding) ? binding.Version : 0;
	}

	/// <summary>
	/// The module instances serving right now, keyed by stable type name (see
	/// <see cref="PluginHost{TModule}.GetModules"/>). Empty until
	/// <see cref="InitializeAsync"/> / first reconcile.
	/// </summary>
	public IReadOnlyDictionary<string, ICollectorPluginModule> GetModules ()
	{
		// Merge in-process modules (e.g. MockDCS) that don't
		// come from the plugin host's DLL scanner but are still
		// registered collector modules.
		var coreModules = _host.GetModules ();
		// The lock guards only the in-process dictionary; the core snapshot is taken before it,
		// outside the lock.
		lock (_inProcessModules)
		{
			// With no in-process modules the core dictionary is returned as is, with no copy.
			if (_inProcessModules.Count == 0)
				return coreModules;
			// Core modules go in first and TryAdd skips duplicates, so a plugin module wins over
			// an in-process one with the same type name.
			var merged = new Dictionary<string, ICollectorPluginModule> (coreModules, StringComparer.Ordinal);
			foreach (var (name, module) in _inProcessModules)
				merged.TryAdd (name, module);
			return merged;
		}
	}

	internal void RegisterInProcessModule (ICollectorPluginModule module)
	{
		// Re-registering the same TypeName replaces the earlier in-process module.
		lock (_inProcessModules)
			_inProcessModules[module.TypeName] = module;
	}

	/// <summary>
	/// The <see cref="System.Reflection.Assembly"/> that defines the plugin module loaded for
	/// <paramref name="typeName"/>, or null when the type isn't currently serving. Used by the Modules
	/// Management UI to fire a plugin module's startup work (e.g.
	/// the Foundation worker revival) the moment the module is enabled.
	/// </summary>
	public System.Reflection.Assembly? GetModuleAssembly (string typeName)
	{
		return _host.GetModuleAssembly (typeName);
	}

	/// <summary>
	/// Statuses of the modules the host knows: enumerated plugin directories plus module types that retreated to the
	/// backup after a bad release (<see cref="PluginHost{TModule}.GetStatuses"/>).
	/// </summary>
	public IReadOnlyList<PluginBindingStatus> GetStatuses ()
	{
		return _host.GetStatuses ();
	}

	/// <summary>
	/// The retired unloadable-context set, for the Summary's Unloading Contexts tile
	/// (core watchdog telemetry; empty whenever nothing is pending).
	/// </summary>
	public IReadOnlyList<UnloadingContextStatus> GetUnloadStatuses ()
	{
		return _host.GetUnloadStatuses ();
	}

	/// <summary>
	/// The management operation's collect-now affordance: sweep only when the site
	/// explicitly asked.
	/// </summary>
	public void ForceUnloadSweep ()
	{
		_host.ForceUnloadSweep ();
	}

	/// <summary>
	/// Initializes the plugin modules by delegating to the shared host.
	/// </summary>
	public Task InitializeAsync (CancellationToken cancellationToken)
	{
		return _host.InitializeAsync (cancellationToken);
	}

	/// <summary>
	/// Per-directory orchestration (publish half): declares which plugin
	/// directory the reload targets so the reconcile seam sees that directory's bindings only, then
	/// delegates to the shared core per-directory flow.
	/// The AsyncLocal scope dies with the call, so a later whole-set reconcile publishes its own set
	/// unnarrowed.
	/// </summary>
	public async Task ReloadPluginDirectoryAsync (string directoryName, CancellationToken cancellationToken)
	{
		// Set before the await so the core's reconcile callback, running on this async flow, sees
		// the directory.
		_reloadingDirectory.Value = directoryName;
		try
		{
			await _host.ReloadDirectoryAsync (directoryName, cancellationToken).ConfigureAwait (false);
		}
		finally
		{
			// Cleared in finally so a failed or cancelled reload does not leave the narrowing in
			// place for this flow.
			_reloadingDirectory.Value = null;
		}
	}

	/// <summary>
	/// Management-operation line: runs the whole per-module flow under the shared host's exclusive section
	/// (core <see cref="PluginHost{TModule}.RunExclusiveAsync"/> holds the
	/// process-global contention gate around the body).
	/// </summary>
	public Task RunExclusiveAsync (Func<CancellationToken, Task> body, CancellationToken cancellationToken)
	{
		return _host.RunExclusiveAsync (body, cancellationToken);
	}

	/// <summary>Disposes the host's module bindings and watchdog. Idempotent.</summary>
	public ValueTask DisposeAsync ()
	{
		// Not thread-safe: two concurrent first calls can both pass this check.
		if (_disposed)
			return ValueTask.CompletedTask;
		_disposed = true;
		return _host.DisposeAsync ();
	}
}
