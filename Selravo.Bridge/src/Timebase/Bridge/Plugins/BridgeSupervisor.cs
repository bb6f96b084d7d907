/*
 * Keeps the set of running bridge plugin instances in line with the `bridges` configuration
 * section. It resolves each entry's type to a module, first from the plugin host's disk bindings
 * and then from modules registered in-process, and deploys, redeploys or undeploys instances
 * through the deployer. Reconciliation runs under one semaphore and is triggered at start-up, on
 * configuration reload, when the host reports changed bindings, when an in-process module is
 * registered, and by a retry pump. Per-instance health, connection and retry state lives in one
 * runtime store that the reporters and the connection monitor also write to. DisposeAsync stops
 * the triggers, then undeploys every record.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Selravo.Bridge.Abstractions;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;

namespace Selravo.Bridge.Plugins;

/// <summary>Hot-reloading supervisor for plugin instances on the bridge.</summary>
public sealed class BridgeSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Assembly names handed to the plugin host as its shared set: the two named here followed by
    /// every entry of PluginFrameworkAssemblies.All, spread in by the collection expression.
    /// </summary>
    private static readonly IReadOnlyList<string> SharedAssemblies = ["Selravo.Bridge.Abstractions", "Selravo.Atlas.Shared.DTOs", .. PluginFrameworkAssemblies.All];

    private readonly IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<BridgeSupervisor> _log;
    private readonly PluginHost<IBridgePluginModule> _host;
    private readonly TimeSpan _disposeGracePeriod;

    private readonly PluginRuntimeStore _runtime;
    private readonly PluginConnectionMonitor _connectionMonitor;
    private Task? _retryPump;
    private readonly TimeSpan _createTimeout;
    private readonly IBridgeDeployer _deployer;
    private System.IDisposable? _configChangeSubscription;
    private bool _disposed;

    /// <summary>
    /// One-permit semaphore that serializes every reconcile and the final undeploy in DisposeAsync;
    /// it is held across awaits, which a C# lock cannot be, and it is not reentrant, so nothing
    /// running under it may call a method that takes it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Keyed by module TypeName with ordinal comparison; guarded by a plain lock on itself rather
    /// than _lock because the query methods read it without taking the semaphore.
    /// </summary>
    private readonly Dictionary<string, (IBridgePluginModule Module, long Version)> _inProcessModules = new(StringComparer.Ordinal);
    /// <summary>
    /// The selector ties each record to its module, which is what lets AnyInstanceUsesBinding ask
    /// whether a binding's module is still in use.
    /// </summary>
    private readonly PluginInstanceRegistry<PluginInstanceRecord> _registry = new(r => r.Module);
    /// <summary>
    /// Cancelled in DisposeAsync; its token stops the retry pump and is the token passed to
    /// configuration-triggered reconciles.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public BridgeSupervisor(IConfiguration configuration, IOptions<PluginManagerOptions> options, ILoggerFactory loggerFactory, PluginRetryPolicy? retryPolicy = null)
    {
        _runtime = new PluginRuntimeStore(retryPolicy);
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<BridgeSupervisor>();
        var o = options.Value;
        _disposeGracePeriod = o.DisposeGracePeriod;
        _createTimeout = o.CreateTimeout;

        // The deployer resolves types through TryGetModule and builds reporters through the two
        // factories, so everything it reports lands in the same _runtime that reconciliation
        // reads.
        _deployer = new BridgeDeployer(
            _registry, loggerFactory, _log, _createTimeout, _disposeGracePeriod,
            TryGetModule,
            HealthReporterFor,
            ConnectionReporterFor);

        // The lambda is evaluated on each monitor pass, so the monitor always sees the current
        // registry; records whose Instance is null, because the start failed, are left out.
        _connectionMonitor = new PluginConnectionMonitor(_runtime, () => _registry.Snapshot()
            .Where(r => r.Instance is not null)
            .Select(r => new KeyValuePair<string, object>(r.InstanceId, r.Instance!)), null, null, loggerFactory.CreateLogger<PluginConnectionMonitor>());

        _runtime.Changed += OnRuntimeChanged;
        _deployer.InstanceSubscriptionsChanged += OnDeployerInstanceSubscriptionsChanged;

        // OnBindingsChangedAsync is the host's callback for reloaded bindings, and
        // AnyInstanceUsesBinding is the predicate it is given for deciding whether a binding is
        // still in use.
        _host = new PluginHost<IBridgePluginModule>(new PluginHostOptions
        {
            PluginsPath = o.PluginsPath,
            UnloadWatchdogInterval = o.UnloadWatchdogInterval,
            UnloadDeadline = o.UnloadDeadline,
            FileWatcherDebounce = o.FileWatcherDebounce
        }, SharedAssemblies, OnBindingsChangedAsync, AnyInstanceUsesBinding, loggerFactory);
    }

    /// <summary>
    /// A new reporter is created per call; it is bound only to the instance id and the shared
    /// runtime store.
    /// </summary>
    internal IPluginHealthReporter HealthReporterFor(string instanceId)
        => new PluginHealthReporter(_runtime, instanceId, _log);

    /// <summary>Connection-state reporter for an instance.</summary>
    internal IPluginConnectionReporter ConnectionReporterFor(string instanceId)
        => new PluginConnectionReporter(_runtime, instanceId, _log);

    public event Action<string>? RuntimeChanged;

    private void OnRuntimeChanged(string id) => RuntimeChanged?.Invoke(id);

    /// <summary>
    /// The runtime state may be null for an id the store doesn't hold; the mapper receives it along
    /// with the caller's enabled flag.
    /// </summary>
    public PluginInstanceStatus GetInstanceStatus(string instanceId, bool enabled)
        => PluginStatusMapper.ToStatus(_runtime.Get(instanceId), enabled);

    /// <summary>The instance deployer (exposed for focused tests).</summary>
    internal IBridgeDeployer Deployer => _deployer;

    /// <summary>Test helper: one connection-monitor tick.</summary>
    internal Task ProbeConnectionsForTest() => Task.WhenAll(_connectionMonitor.Tick());

    internal PluginInstanceRuntime? GetRuntimeForTest(string id) => _runtime.Get(id);

    internal DateTimeOffset? EarliestNextAttemptForTest() => _runtime.EarliestNextAttempt();

    #region Queries
    public event Action? InstancesChanged;

    public IReadOnlyList<IBridgePlugin> GetInstances()
        => _registry.Snapshot().Where(r => r.Instance is not null).Select(r => r.Instance!).ToArray();

    /// <summary>
    /// Unlike GetInstances this uses All() and keeps records without a live instance, reporting 0
    /// subscriptions for them; enabled is always passed as true.
    /// </summary>
    public IReadOnlyList<PluginStatus> GetStatuses()
        => _registry.All().Select(r => new PluginStatus(
            r.InstanceId, r.TypeName, r.DirectoryName, r.BindingVersion,
            PluginStatusMapper.ToStatus(_runtime.Get(r.InstanceId), true),
            r.Instance?.Subscriptions.Count ?? 0)).ToArray();

    /// <summary>Module-level snapshot of the loaded plugin assemblies, sorted by TypeName.</summary>
    /// <remarks>
    /// Bindings come straight from the host's <see cref="PluginHost{TModule}.GetStatuses"/>;
    /// in-process modules are appended. A TypeName collision
    /// between a disk binding and an in-process module resolves to the disk binding.
    /// </remarks>
    public IReadOnlyList<LoadedModule> GetLoadedModules()
    {
        var merged = new List<LoadedModule>();
        foreach (var bindingStatus in _host.GetStatuses())
        {
            // A status whose binding can no longer be fetched (gone between the two host calls) is
            // skipped rather than reported.
            if (!_host.TryGetBinding(bindingStatus.TypeName, out var binding)) continue;
            merged.Add(ToLoadedModule(binding.Module, bindingStatus.DirectoryName, bindingStatus.Version));
        }

        lock (_inProcessModules)
        {
            foreach (var (typeName, (module, version)) in _inProcessModules)
            {
                // Disk bindings were added first, so an in-process module whose TypeName is
                // already present is dropped, which gives disk the precedence stated in the
                // remarks.
                if (merged.Any(m => m.TypeName == typeName)) continue;
                merged.Add(ToLoadedModule(module, "(in-process)", version));
            }
        }

        // Ordinal sort, so for example "Zeta" sorts before "alpha".
        return merged.OrderBy(m => m.TypeName, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Projects an <see cref="IBridgePluginModule"/> into a <see cref="LoadedModule"/> DTO.</summary>
    private static LoadedModule ToLoadedModule(IBridgePluginModule module, string DirectoryName, long Version)
    {
        var asm = module.GetType().Assembly.GetName();
        var displayName = string.IsNullOrWhiteSpace(module.DisplayName) ? module.TypeName : module.DisplayName;
        return new LoadedModule(
            module.TypeName, DirectoryName, Version,
            displayName, module.Description, module.Category, module.DocsUrl,
            asm.Name ?? "(unknown)",
            asm.Version?.ToString() ?? "0.0.0.0");
    }

    public IReadOnlyDictionary<string, IBridgePluginModule> GetModules()
    {
        // TryAdd keeps the host's entry on a TypeName collision, which is the same precedence used
        // by GetLoadedModules and TryGetModule.
        var merged = _host.GetModules().ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        lock (_inProcessModules)
            foreach (var (typeName, (module, _)) in _inProcessModules)
                merged.TryAdd(typeName, module);
        return merged;
    }

    public IReadOnlyList<UnloadingContextStatus> GetUnloadStatuses() => _host.GetUnloadStatuses();

    /// <summary>Test helper: one watchdog sweep.</summary>
    internal void ForceUnloadSweep() => _host.ForceUnloadSweep();
    #endregion

    #region Lifecycle & Reconciliation

    /// <summary>Builds the directory-to-module mapping then reconciles desired instances.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // The pump starts before the host is initialized; the linked token stops it on either
        // disposal or the caller's cancellation. It waits at least one second before it first
        // considers a reconcile.
        _retryPump = RetryPumpAsync(CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken).Token);
        await _host.InitializeAsync(cancellationToken).ConfigureAwait(false);

        // The first reconcile takes _lock directly instead of going through ReconcileAsync, and it
        // raises no InstancesChanged event.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await ReconcileUnderLockAsync(cancellationToken).ConfigureAwait(false); }
        finally { _lock.Release(); }

        // The connection monitor starts only after the initial deployment, so its first passes
        // already see the deployed instances.
        _connectionMonitor.Start();

        // OnChange fetches a fresh reload token after each firing. The work is pushed to Task.Run
        // so the callback returns immediately, and its exceptions are logged because nothing
        // awaits that task. Retries are reset first, so an edited configuration gives every
        // cooling-down or suspended entry an immediate new attempt.
        _configChangeSubscription = ChangeToken.OnChange(
            () => _configuration.GetReloadToken(),
            () => _ = Task.Run(async () =>
            {
                _runtime.ResetAllRetries();
                try { await ReconcileAsync(_lifetime.Token).ConfigureAwait(false); }
                catch (Exception ex) { _log.LogError(ex, "Configuration-driven reconcile failed."); }
            }));
    }

    private async Task RetryPumpAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            var nextAttempt = _runtime.EarliestNextAttempt();
            // The wait is clamped to 1–30 s. For example, a retry due in 45 s causes a 30 s sleep
            // and a re-check; a retry already overdue still waits 1 s; and with no retry scheduled
            // the pump wakes every 30 s.
            var delay = nextAttempt is { } t ? (t - DateTimeOffset.UtcNow) : TimeSpan.FromSeconds(30);
            if (delay > TimeSpan.FromSeconds(30))
            
                delay = TimeSpan.FromSeconds(30);
            
            if (delay < TimeSpan.FromSeconds(1))
            
                delay = TimeSpan.FromSeconds(1);

            try { await Task.Delay(delay, stopping).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }

            // The store is re-read after the sleep because another reconcile may have run
            // meanwhile and cleared or rescheduled the retry; the pump reconciles only when some
            // attempt is now due.
            var next = _runtime.EarliestNextAttempt();
            if (next is not { } at || at > DateTimeOffset.UtcNow)
                continue;

            // Cancellation ends the loop; any other failure is logged and the pump keeps running.
            try { await ReconcileAsync(stopping).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { _log.LogError(ex, "Retry reconcile failed; the retry pump continues."); }
        }
    }

    /// <summary>
    /// Reconciles the live instance set against the desired configuration.
    /// </summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        var changed = false;
        // _lock is taken inside the host's exclusive section, not around it, so host work and this
        // reconcile do not interleave.
        await _host.RunExclusiveAsync(async ct =>
        {
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try { changed = await ReconcileUnderLockAsync(ct).ConfigureAwait(false); }
            finally { _lock.Release(); }
        }, cancellationToken).ConfigureAwait(false);

        // The event is raised after both the semaphore and the host section are released, so a
        // handler that calls back into reconciliation does not wait on a lock its own caller
        // holds.
        if (changed)
            RaiseInstancesChanged();
    }

    /// <summary>Test/diagnostic seam for the management API.</summary>
    public Task ReloadPluginDirectoryAsync(string directoryName, CancellationToken cancellationToken)
        => _host.ReloadDirectoryAsync(directoryName, cancellationToken);

    /// <summary>
    /// Reconciles the whole configuration, not only the types in the reloaded bindings.
    /// </summary>
    private async Task OnBindingsChangedAsync(ReloadedBindings<IBridgePluginModule> reloaded, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool changed;
        try { changed = await ReconcileUnderLockAsync(cancellationToken).ConfigureAwait(false); }
        finally { _lock.Release(); }

        if (changed)
            RaiseInstancesChanged();
    }

    /// <summary>
    /// Raised on the thread pool so the deployer's notifying thread doesn't run subscribers;
    /// notifications that arrive after disposal are dropped.
    /// </summary>
    private void OnDeployerInstanceSubscriptionsChanged(string instanceId)
    {
        if (_disposed)
            return;
        _ = Task.Run(RaiseInstancesChanged);
    }

    private void RaiseInstancesChanged()
    {
        // A throwing subscriber is logged and swallowed so it cannot fail the reconcile or the
        // thread that raised the event.
        try { InstancesChanged?.Invoke(); }
        catch (Exception ex) { _log.LogError(ex, "InstancesChanged subscriber threw."); }
    }

    private bool TryGetModule(string typeName, out IBridgePluginModule module, out string directoryName, out long version)
    {
        // A disk binding is checked first, then in-process modules. On a miss the out values are
        // null placeholders, so callers must test the return value before using them.
        if (_host.TryGetBinding(typeName, out var binding))
        {
            module = binding.Module;
            directoryName = binding.DirectoryName;
            version = binding.Version;
            return true;
        }

        lock (_inProcessModules)
        {
            if (_inProcessModules.TryGetValue(typeName, out var hit))
            {
                module = hit.Module;
                directoryName = "(in-process)";
                version = hit.Version;
                return true;
            }
        }

        module = null!;
        directoryName = null!;
        version = 0;
        return false;
    }

    /// <summary>Reconciles under the lock. Returns true when the live instance set or a status changed.</summary>
    private async Task<bool> ReconcileUnderLockAsync(CancellationToken cancellationToken)
    {
        var desired = ReadDesiredEntries();
        var changed = false;
        var seenIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in desired)
        {
            // Every desired id is recorded here, even ones that then fail, so the cleanup passes
            // at the end keep their records and fault state.
            seenIds.Add(entry.Id);

            // This branch handles a type with no module: any retained instance is undeployed, then
            // the entry is faulted again unless it is suspended or cooling down and not yet due.
            if (!TryGetModule(entry.Type, out var module, out var DirectoryName, out var Version))
            {
                var retained = _registry.ResolveRetained(entry.Id);
                if (retained is not null)
                {
                    await _deployer.UndeployAsync(retained.InstanceId, cancellationToken).ConfigureAwait(false);
                    changed = true;
                }

                var knownFault = _runtime.Get(entry.Id);
                if (knownFault?.State == PluginInstanceState.RetryExhausted)
                    continue;
                if (knownFault?.State == PluginInstanceState.CoolingDown
                    && knownFault.NextAttemptUtc is not null
                    && !_runtime.IsRetryDue(entry.Id, DateTimeOffset.UtcNow))
                    continue;

                _log.LogWarning("Plugin instance '{Id}' references unknown Type '{Type}'; no module loaded for it. Faulting it on the retry ladder until the corresponding plugin DLL is dropped.",
                    entry.Id, entry.Type);
                _runtime.SetFaulted(entry.Id, entry.Type, "No plugin module registered for type '" + entry.Type + "'", "", 0);
                changed = true;
                continue;
            }

            // With an existing record, the instance is kept only when type, binding version and a
            // live instance all match. A failed start with the same type and version is retried
            // only when not suspended and due. A failed start after a type or version change gets
            // its retries reset so the new binding starts fresh. Every case that doesn't continue
            // undeploys and then redeploys.
            var inFlight = _registry.ResolveRetained(entry.Id);
            if (inFlight is not null)
            {
                var sameType = string.Equals(inFlight.TypeName, entry.Type, StringComparison.Ordinal);
                var versionMatch = inFlight.BindingVersion == Version;
                var startedFailed = inFlight.Instance is null;

                if (sameType && versionMatch && !startedFailed)
                    continue;

                if (startedFailed)
                {
                    if (sameType && versionMatch)
                    {
                        var rt = _runtime.Get(entry.Id);
                        if (rt?.State == PluginInstanceState.RetryExhausted)
                            continue;
                        if (rt?.State == PluginInstanceState.CoolingDown
                            && rt.NextAttemptUtc is not null
                            && !_runtime.IsRetryDue(entry.Id, DateTimeOffset.UtcNow))
                            continue;
                    }
                    else
                    {
                        _runtime.ResetRetries(entry.Id);
                    }
                }

                await _deployer.UndeployAsync(inFlight.InstanceId, cancellationToken).ConfigureAwait(false);
                changed = true;
            }
            else
            {
                // No record but a cooling or suspended state, as left by the unknown-type branch
                // once the module appears, is reset so the first deploy isn't counted against old
                // failures.
                var rt = _runtime.Get(entry.Id);
                if (rt is { State: PluginInstanceState.RetryExhausted or PluginInstanceState.CoolingDown })
                    _runtime.ResetRetries(entry.Id);
            }

            var configurationSection = _configuration.GetSection(entry.SectionPath);
            // The deployer receives the entry's configuration section by its full path.
            var outcome = await _deployer.DeployAsync(new BridgeDeployRequest(entry.Id, entry.Type, configurationSection), cancellationToken).ConfigureAwait(false);
            // Started marks the instance running with the binding version; a non-abandoned failure
            // advances the fault state; an abandoned outcome leaves runtime state untouched.
            if (outcome.Started)
                _runtime.SetRunning(entry.Id, module.TypeName, "", Version);
            else if (!outcome.Abandoned)
            {
                _runtime.SetFaulted(entry.Id, module.TypeName, outcome.FailureReason ?? "unknown", "", 0);
                var rt = _runtime.Get(entry.Id);
                // The log text depends on the state after SetFaulted: suspended instances say they
                // need a configuration edit, and others report the next attempt time.
                if (rt?.State == PluginInstanceState.RetryExhausted)
                    _log.LogError("Failed to create plugin instance '{Id}' of Type '{Type}' after {Failures} consecutive attempts. It is SUSPENDED and will not be retried automatically; edit its configuration to try again.",
                        entry.Id, module.TypeName, rt.ConsecutiveFailures);
                else
                    _log.LogError("Failed to create plugin instance '{Id}' of Type '{Type}' (attempt {Failures}). Next attempt at {NextAttempt:O}.",
                        entry.Id, module.TypeName, rt?.ConsecutiveFailures, rt?.NextAttemptUtc);
            }
            // Any entry that reaches deployment counts as a change, whatever the outcome.
            changed = true;
        }

        // Stale records are ids absent from desired, whether removed, disabled or missing a type.
        // They are copied to an array first so the loop doesn't enumerate the registry while
        // undeploying from it.
        var stale = _registry.All().Where(r => !seenIds.Contains(r.InstanceId)).ToArray();
        foreach (var record in stale)
        {
            await _deployer.UndeployAsync(record.InstanceId, cancellationToken).ConfigureAwait(false);
            _runtime.Remove(record.InstanceId);
            changed = true;
        }

        // Runtime entries with no desired entry, such as a fault for an entry since removed, are
        // dropped without counting as a change.
        foreach (var id in _runtime.Snapshot().Keys.Where(id => !seenIds.Contains(id)))
        
            _runtime.Remove(id);
        

        return changed;
    }

    /// <summary>True when any live instance was built from this binding (the retire predicate).</summary>
    private bool AnyInstanceUsesBinding(ModuleBinding<IBridgePluginModule> binding)
        => _registry.IsModuleInUse(binding.Module);

    /// <summary>
    /// Registers an in-process module behind the directory-to-module mapping.
    /// </summary>
    internal async Task RegisterInProcessModuleAsync(IBridgePluginModule module, string directoryName, CancellationToken cancellationToken, long version = 0)
    {
        // Registration and the reconcile that follows run under one hold of _lock, so no other
        // reconcile sees the new module before this one deploys from it. A module with the same
        // TypeName replaces the earlier one.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool changed;
        try
        {
            lock (_inProcessModules)
                _inProcessModules[module.TypeName] = (module, version);

            changed = await ReconcileUnderLockAsync(cancellationToken).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        if (changed)
            RaiseInstancesChanged();
    }

    internal void UnregisterInProcessModuleForTest(string typeName)
    {
        // Only removes the mapping; instances built from it stay until the next reconcile finds
        // the type unresolved and undeploys them.
        lock (_inProcessModules)
            _inProcessModules.Remove(typeName);
    }
    #endregion

    #region Desired configuration

    /// <summary>
    /// SectionPath is the child's full configuration path, used later to fetch the same section for
    /// deployment.
    /// </summary>
    private readonly record struct DesiredEntry(string Id, string Type, string SectionPath);

    /// <summary>Discovers every immediate child of <c>bridges</c> as a desired instance.</summary>
    private List<DesiredEntry> ReadDesiredEntries()
    {
        // Each immediate child of `bridges` becomes an entry whose Id is the child key. For
        // example, bridges:alpha with type=X and no enabled key yields (alpha, X, bridges:alpha),
        // while enabled=false omits it, so a running alpha is undeployed as stale.
        var section = _configuration.GetSection("bridges");
        var entries = new List<DesiredEntry>();
        foreach (var child in section.GetChildren())
        {
            var sectionId = child.Key;
            var type = child["type"];
            if (string.IsNullOrWhiteSpace(type))
            {
                _log.LogWarning("Plugin entry '{Id}' is missing Type; skipping.", sectionId);
                continue;
            }
            if (!child.GetValue("enabled", true))
                continue;
            entries.Add(new DesiredEntry(sectionId, type, child.Path));
        }
        return entries;
    }
    #endregion

    #region Disposal

    public async ValueTask DisposeAsync()
    {
        // Later calls return at once; only the first performs teardown.
        if (_disposed) return;
        _disposed = true;

        // Cancelling first stops the pump and configuration-triggered reconciles; the pump is then
        // given up to 5 s, and a timeout or fault is logged rather than thrown.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        var pump = _retryPump;
        if (pump is not null)
        
            try { await pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { _log.LogWarning("Retry pump did not finish within 5s of shutdown; continuing teardown."); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log.LogWarning(ex, "Retry pump faulted before shutdown."); }
        

        // Reload and monitor callbacks are shut off before the final undeploy so neither can start
        // new work on instances being torn down.
        _configChangeSubscription?.Dispose();
        await _connectionMonitor.DisposeAsync().ConfigureAwait(false);

        // Waiting without a token lets any reconcile that holds the semaphore finish before every
        // remaining record is undeployed; the undeploys get CancellationToken.None so shutdown
        // cannot cut them short.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var record in _registry.All())
                await _deployer.UndeployAsync(record.InstanceId, CancellationToken.None).ConfigureAwait(false);
        }
        finally { _lock.Release(); }

        // The host is disposed last, after no instance built from its bindings remains registered.
        await _host.DisposeAsync().ConfigureAwait(false);
    }
    #endregion
}
