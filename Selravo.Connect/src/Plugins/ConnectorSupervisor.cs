using System.Collections.Concurrent;
using Selravo.Connect.Abstractions;
using Selravo.Connect.Activity;
using Selravo.Core.Activity;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.Shared.Templates;
using Selravo.Core.Configuration;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;
using Selravo.Core.UI.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Selravo.Connect.Plugins;

/// <summary>
/// Thick orchestrator for <c>IConnectorPluginModule</c> plugins: owns the
/// plugin engine, deploys one <c>IConnectorPlugin</c> instance per config
/// entry, and forwards reads through a live routing snapshot. Owns the
/// plugin engine, the instance lifecycle, and the routing table. File-copy
/// concerns beyond the engine's own (chain extraction, file watcher, unload
/// watchdog) are the engine's responsibility.
/// </summary>
public sealed class ConnectorSupervisor : IAsyncDisposable
{
    // Assemblies the host shares with every plugin load context: the
    // contract assemblies plus the host's framework assemblies.
    private static readonly IReadOnlyList<string> SharedAssemblies =
    [
        "Selravo.Connect.Abstractions",
        "Selravo.Atlas.Shared.DTOs",
        // Shared so the UI proxy's load context resolves UISchema /
        // SchemaProperty through the host's copy.
        "Selravo.Core.UI.Abstractions",
        ..Selravo.Core.Plugins.PluginFrameworkAssemblies.All,
    ];

    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ConnectorSupervisor> _log;
    private readonly PluginManagerOptions _options;
    private readonly PluginHost<IConnectorPluginModule> _host;
    private readonly IActivityRecorder _activity;
    private readonly RouteActivityStore _routeActivity;
    readonly Dictionary<string, ModuleBinding<IConnectorPluginModule>>
        _inProcessModulesByType = new(StringComparer.Ordinal);
    private readonly PluginInstanceRegistry<PluginInstanceRecord> _instances;
    readonly PluginRuntimeStore _runtime;
    private readonly PluginConnectionMonitor _connectionMonitor;
    private readonly IConnectorDeployer _deployer;
    readonly ConcurrentDictionary<string, byte>
        _instancesNeedingSnapshotRebuild = new(StringComparer.Ordinal);
    IDisposable? _configChangeSubscription;
    Task? _retryPump;
    RoutingSnapshot _routes = RoutingSnapshot.Empty;
    CancellationToken _applicationStopping = CancellationToken.None;
    readonly CancellationTokenSource _lifetime = new();
    readonly ConcurrentDictionary<Guid, string> _subscriptionLabels = new();
    ISubscriptionSink? _sink;
    /// <summary>
    /// Stall threshold for an instance's <c>GetRange</c> call (#1579/#1601):
    /// no instance read may run this long. Sized above the largest known-good
    /// read, which returns in ~20–30s, so 60s fires only on a genuine wedge.
    /// </summary>
    private static readonly TimeSpan GetRangeStallThreshold = TimeSpan.FromSeconds(60);
    bool _disposed;
    long _pumpReconcileCount;

    /// <summary>Per-instance health reporter handed to the deployer for
    /// layer-2 stall signaling.</summary>
    internal IPluginHealthReporter HealthReporterFor(string instanceId)
        => new PluginHealthReporter(_runtime, instanceId, _log);

    /// <summary>Per-instance connection reporter (#1600) handed to the
    /// deployer for the connectivity axis of the health ladder.</summary>
    internal IPluginConnectionReporter ConnectionReporterFor(string instanceId)
        => new PluginConnectionReporter(_runtime, instanceId, _log);

    internal PluginRuntimeStore Runtime => _runtime;
    internal IEnumerable<KeyValuePair<string, object?>> LiveInstances()
        => _instances.Snapshot()
            .Where(r => r.Instance is not null)
            .Select(r => new KeyValuePair<string, object?>(r.InstanceId, r.Instance));

    /// <summary>Per-instance runtime status changed (#1600). Arg is the
    /// instance id; wire to the runtime broadcast so the UI sees a
    /// disconnected instance within a UI tick rather than a poll tick.</summary>
    public event Action<string>? StatusChanged
    {
        add => _runtime.Changed += value;
        remove => _runtime.Changed -= value;
    }

    /// <summary>Status for one deployed instance — enabled flag from the
    /// caller's config read, lifecycle state from the runtime store.
    /// <c>Failed</c> means the supervisor is still retrying.</summary>
    public PluginInstanceStatus GetInstanceStatus(string instanceId, bool enabled)
        => PluginStatusMapper.ToStatus(_runtime.Get(instanceId), enabled);

    public ConnectorSupervisor(
        IConfiguration configuration,
        IOptions<PluginManagerOptions> options,
        ILoggerFactory loggerFactory,
        IActivityRecorder activity,
        RouteActivityStore routeActivity,
        PluginRetryPolicy? retryPolicy = null)
        : this(configuration, options, loggerFactory, activity, routeActivity,
               retryPolicy, instances: null, deployer: null)
    {
    }

    /// <summary>
    /// Internal seam for tests: inject the instance registry + deployer so
    /// reconcile logic can be exercised without a full plugin engine. The
    /// public ctor delegates with nulls (creates a production registry +
    /// deployer).
    /// </summary>
    internal ConnectorSupervisor(
        IConfiguration configuration,
        IOptions<PluginManagerOptions> options,
        ILoggerFactory loggerFactory,
        IActivityRecorder activity,
        RouteActivityStore routeActivity,
        PluginRetryPolicy? retryPolicy,
        PluginInstanceRegistry<PluginInstanceRecord>? instances,
        IConnectorDeployer? deployer)
    {
        _configuration = configuration;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<ConnectorSupervisor>();
        _options = options.Value;
        _activity = activity;
        _routeActivity = routeActivity;
        // `retryPolicy` is the supervisor-level PluginRetryPolicy flowed by
        // the registrar (whose default comes from PluginRetryScheduling,
        // #1559). Owned by PluginRuntimeStore.
        _runtime = new PluginRuntimeStore(retryPolicy);
        _instances = instances ?? new(r => r.Binding);
        _connectionMonitor = new PluginConnectionMonitor(_runtime, LiveInstances, log: loggerFactory.CreateLogger<PluginConnectionMonitor>());
        PluginHostOptions effective = new()
        {
            PluginsPath = _options.PluginsPath,
            UnloadWatchdogInterval = _options.UnloadWatchdogInterval,
            UnloadDeadline = _options.UnloadDeadline,
            FileWatcherDebounce = _options.FileWatcherDebounce,
        };
        _host = new PluginHost<IConnectorPluginModule>(
            effective,
            SharedAssemblies,
            OnEngineBindingsChangedAsync,
            IsEngineBindingInUse,
            loggerFactory);

        _deployer = deployer ?? new ConnectorDeployer(
            logger: _loggerFactory.CreateLogger<ConnectorDeployer>(),
            configuration: _configuration,
            resolveBinding: ResolveModule,
            instances: _instances,
            loggerFactory: _loggerFactory,
            tempCertRoot: SelravoPathResolver.Resolve(
                _configuration.GetValue<string?>("Certificates"),
                "Connector",
                "Certificates"),
            createTimeout: _options.CreateTimeout,
            disposeGracePeriod: _options.DisposeGracePeriod,
            healthReporterFor: HealthReporterFor,
            connectionReporterFor: ConnectionReporterFor);
    }

    /// <summary>Identity this host reports in its pulses.</summary>
    internal HostPulseIdentity HostIdentity() => ConnectorHostIdentity.From(_configuration);

    /// <summary>
    /// Resolves the live module binding for a plugin type, or null when no
    /// module of that type is loaded.
    /// </summary>
    internal ModuleBinding<IConnectorPluginModule>? ResolveModule(string type)
        => SnapshotModulesByType().TryGetValue(type, out ModuleBinding<IConnectorPluginModule>? binding)
            ? binding
            : null;

    internal PluginInstanceState? GetRuntimeState(string id) => _runtime.Get(id)?.State;

    internal int? GetConsecutiveFailures(string id) => _runtime.Get(id)?.ConsecutiveFailures;

    internal DateTimeOffset? EarliestNextAttempt() => _runtime.EarliestNextAttempt();

    /// <summary>Number of reconciles the retry pump has driven.</summary>
    internal long PumpReconcileCount => Interlocked.Read(ref _pumpReconcileCount);

    /// <summary>
    /// Routing snapshot swapped on every reconcile (entry add/update/remove,
    /// plugin reload). Subscribe to refresh reachable-tree caches downstream.
    /// </summary>
    public event Action? RoutesChanged;

    /// <summary>
    /// Aggregated <see cref="DatasourceDescriptor"/> over every live
    /// instance. Cheap — served from a prebuilt routing snapshot. Empty
    /// until the deploy pass has materialized at least one instance.
    /// </summary>
    public IReadOnlyList<DatasourceDescriptor> Describe()
        => Volatile.Read(ref _routes).Descriptors;

    /// <summary>The live plugin instance for an id, or null.</summary>
    public IConnectorPlugin? GetInstance(string instanceId)
        => _instances.Resolve(instanceId)?.Instance;

    /// <summary>
    /// Descriptors of one live instance, with the configured alias applied.
    /// Empty when the instance is missing, not running, or its
    /// <c>Describe()</c> throws.
    /// </summary>
    public IReadOnlyList<DatasourceDescriptor> GetInstanceDatasources(string instanceId)
    {
        PluginInstanceRecord? record = _instances.Resolve(instanceId);
        if (record is null || record.Instance is null)
            return Array.Empty<DatasourceDescriptor>();

        try
        {
            return record.Instance.Datasource.Describe()
                .Select(descriptor => WithConfiguredAlias(descriptor, record))
                .ToArray();
        }
        catch
        {
            return Array.Empty<DatasourceDescriptor>();
        }
    }

    /// <summary>
    /// Loaded plugin modules keyed by plugin type, including modules
    /// registered in-process.
    /// </summary>
    public IReadOnlyDictionary<string, IConnectorPluginModule> GetModules()
    {
        Dictionary<string, IConnectorPluginModule> modules = new(_host.GetModules(), StringComparer.Ordinal);
        lock (_inProcessModulesByType)
        {
            foreach ((string type, ModuleBinding<IConnectorPluginModule> binding) in _inProcessModulesByType)
            {
                modules[type] = binding.Module;
            }
        }
        return modules;
    }

    /// <summary>
    /// Routes a <see cref="ConnectorRangeRequest"/> to the live instance
    /// that advertises the request's <c>BindingPath</c> and returns its
    /// response. When no instance advertises the path, returns an empty chunk —
    /// matches Atlas's <c>Datasource.GetRange</c> behavior on an unknown pin.
    /// </summary>
    /// <remarks>
    /// Routing uses the prebuilt snapshot; no <c>Describe()</c> walk on the
    /// read path. The snapshot is rebuilt on reconcile / reload.
    /// </remarks>
    public ConnectorRangeResponse GetRange(ConnectorRangeRequest request)
    {
        RoutingSnapshot snapshot = Volatile.Read(ref _routes);
        if (snapshot.ByBindingPath.TryGetValue(request.BindingPath, out IConnectorPlugin? instance))
        {
            return ServeRange(instance, request);
        }
        if (TryResolveTemplate(snapshot, request.BindingPath, out instance))
        {
            return ServeRange(instance, request);
        }
        return new ConnectorRangeResponse(
            new CompoundRowSet(0, Array.Empty<Column>()),
            PushdownResidual.From(request.Pushdown));
    }

    /// <summary>
    /// The read runs under a plugin-stall watch (#1579/#1601) so a
    /// third-party plugin that blocks forever is *signaled* rather than
    /// left silent: past the threshold the instance's health reporter is
    /// told the read has not returned. Normal reads complete before the
    /// threshold and are unaffected.
    /// </summary>
    private ConnectorRangeResponse ServeRange(IConnectorPlugin instance, ConnectorRangeRequest request)
    {
        Stopwatch sw = Stopwatch.StartNew();
        PluginStallWatch stallWatch = PluginStallWatch.Start(
            HealthReporterFor(instance.Id),
            GetRangeStallThreshold,
            () => $"A read has not returned after {GetRangeStallThreshold.TotalSeconds:0}s.",
            _lifetime.Token);
        ConnectorRangeResponse response;
        try
        {
            response = instance.Datasource.GetRange(request);
        }
        finally
        {
            // Sync read: dispose must block so the watch is cancelled by
            // the time this frame returns.
            stallWatch.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        sw.Stop();
        _routeActivity.RecordPull(request.BindingPath, response.Rows.RowCount, sw.ElapsedMilliseconds);

        return response;
    }

    /// <summary>
    /// Attach the host's change-notification sink to every instance's
    /// datasource (kept for re-attach on plugin reload).
    /// </summary>
    public void AttachSink(ISubscriptionSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        _sink = sink;
        foreach (PluginInstanceRecord record in _instances.Snapshot())
        {
            if (record.Instance is not null)
                TryAttachSink(record.Instance.Datasource, record.InstanceId);
        }
    }

    /// <summary>
    /// Split a batch of subscription requests by target datasource
    /// instance, batch one <see cref="IDatasource.Subscribe"/> call per
    /// instance, and merge the resulting acks back into a flat
    /// position-aligned list. Unresolvable requests (no plugin advertises
    /// the path) get an immediate rejected ack — mirroring
    /// <c>GetRange</c>'s empty-result behaviour.
    /// </summary>
    public IReadOnlyList<SubscriptionAck> Subscribe(IReadOnlyList<SubscriptionRequest> requests)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (requests.Count == 0)
            return Array.Empty<SubscriptionAck>();

        for (int i = 0; i < requests.Count; i++)
        {
            string? label = requests[i].DiagnosticLabel;
            if (!string.IsNullOrWhiteSpace(label))
                _subscriptionLabels[requests[i].SubscriptionId] = label;
        }

        RoutingSnapshot snapshot = Volatile.Read(ref _routes);
        SubscriptionAck[] acksByPosition = new SubscriptionAck[requests.Count];

        // instance -> (position, request) pairs preserving caller order
        // within each group so we can reconstitute the merged result.
        Dictionary<IConnectorPlugin, List<(int Position, SubscriptionRequest Req)>>? byInstance = null;
        for (int i = 0; i < requests.Count; i++)
        {
            SubscriptionRequest req = requests[i];
            IConnectorPlugin? instance = null;
            if (snapshot.ByBindingPath.TryGetValue(req.BindingPath, out IConnectorPlugin? direct))
            {
                instance = direct;
            }
            else if (TryResolveTemplate(snapshot, req.BindingPath, out IConnectorPlugin? templated))
            {
                instance = templated;
            }
            if (instance is null)
            {
                acksByPosition[i] = new SubscriptionAck(
                    req.SubscriptionId,
                    SubscriptionStatus.NotSupported,
                    PushdownResidual.Empty,
                    $"No plugin advertises binding path '{req.BindingPath}'.",
                    null);
                continue;
            }
            // Record the route now so even an Active/Deferred ack — where
            // no data flows to a sink — surfaces in the inspector (#1598).
            _routeActivity.RegisterSubscription(req.SubscriptionId, req.BindingPath);
            byInstance ??= new Dictionary<IConnectorPlugin, List<(int, SubscriptionRequest)>>();
            if (!byInstance.TryGetValue(instance, out List<(int, SubscriptionRequest)>? group))
            {
                byInstance[instance] = group = new List<(int, SubscriptionRequest)>();
            }
            group.Add((i, req));
        }

        if (byInstance is not null)
        {
            foreach ((IConnectorPlugin instance, List<(int Position, SubscriptionRequest Req)> group) in byInstance)
            {
                SubscriptionRequest[] batch = new SubscriptionRequest[group.Count];
                for (int i = 0; i < group.Count; i++)
                {
                    batch[i] = group[i].Req;
                }
                IReadOnlyList<SubscriptionAck> acks;
                try
                {
                    acks = instance.Datasource.Subscribe(batch);
                }
                catch (Exception ex)
                {
                    _log.LogError(
                        ex,
                        "Plugin instance threw from Subscribe for {Count} request(s); acking all as Faulted.",
                        batch.Length);
                    foreach ((int position, SubscriptionRequest req) in group)
                    {
                        acksByPosition[position] = new SubscriptionAck(
                            req.SubscriptionId,
                            SubscriptionStatus.Faulted,
                            PushdownResidual.Empty,
                            ex.Message,
                            null);
                    }
                    continue;
                }

                // Map returned acks back by id within this group so a plugin
                // that misbehaves (drops/adds/reorders ids) doesn't misalign
                // the merged list silently — synthesise faulted acks
                // for unmatched positions.
                Dictionary<Guid, SubscriptionAck> acksById = new(acks.Count);
                foreach (SubscriptionAck ack in acks)
                {
                    acksById[ack.SubscriptionId] = ack;
                }

                foreach ((int position, SubscriptionRequest req) in group)
                {
                    if (!acksById.TryGetValue(req.SubscriptionId, out SubscriptionAck? ack))
                    {
                        ack = new SubscriptionAck(
                            req.SubscriptionId,
                            SubscriptionStatus.Faulted,
                            PushdownResidual.Empty,
                            "Plugin returned no ack for this subscription id.",
                            null);
                    }
                    acksByPosition[position] = ack;
                }
            }
        }

        return acksByPosition;
    }

    /// <summary>
    /// Fan out an unsubscribe call to every live instance. Plugins that
    /// don't track the given ids treat it as a no-op per the contract on
    /// <see cref="IDatasource.Unsubscribe"/>.
    /// </summary>
    public void Unsubscribe(IReadOnlyList<Guid> subscriptionIds)
    {
        ArgumentNullException.ThrowIfNull(subscriptionIds);
        if (subscriptionIds.Count == 0)
            return;

        RoutingSnapshot snapshot = Volatile.Read(ref _routes);
        // Snapshot stores one dict entry per advertised binding path, AND
        // wildcard-template instances get their own TemplateMatchers entry.
        // Dedup by instance reference so N-path instances don't get Unsubscribe
        // called N times and a templated instance contributes once too.
        HashSet<IConnectorPlugin> uniqueInstances = new(ReferenceEqualityComparer.Instance);
        foreach (IConnectorPlugin inst in snapshot.ByBindingPath.Values)
        {
            uniqueInstances.Add(inst);
        }
        foreach (TemplateRoute entry in snapshot.TemplateMatchers)
        {
            uniqueInstances.Add(entry.Instance);
        }

        foreach (IConnectorPlugin instance in uniqueInstances)
        {
            try
            {
                instance.Datasource.Unsubscribe(subscriptionIds);
            }
            catch (Exception ex)
            {
                // Per-instance isolation: a misbehaving plugin must not
                // short-circuit the unsubscribe fan-out to its siblings.
                _log.LogError(ex, "Plugin instance threw from Unsubscribe; continuing fan-out across remaining plugins.");
            }
        }
        for (int i = 0; i < subscriptionIds.Count; i++)
        {
            _subscriptionLabels.TryRemove(subscriptionIds[i], out _);
            _routeActivity.UnregisterSubscription(subscriptionIds[i]);
        }
    }

    public LoggableSubscriptionId LoggableSubscription(Guid id)
    {
        _subscriptionLabels.TryGetValue(id, out string? label);
        return new LoggableSubscriptionId(id, label);
    }

    /// <summary>
    /// Attach the host's sink to a datasource if one is wired. Called on
    /// instance construction and as each reload brings new instances live.
    /// </summary>
    private void TryAttachSink(IDatasource datasource, string instanceId)
    {
        ISubscriptionSink? sink = _sink;
        if (sink is null)
            return;
        try
        {
            datasource.AttachSink(new HealthReportingSubscriptionSink(sink, HealthReporterFor(instanceId)));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "IDatasource.AttachSink threw; the datasource may emit no subscription data until reload.");
        }
    }

    /// <summary>
    /// Compiled second-pass match over self-describing wildcard templates.
    /// Called only when <see cref="RoutingSnapshot.ByBindingPath"/> missed.
    /// </summary>
    private static bool TryResolveTemplate(
        RoutingSnapshot snapshot,
        string bindingPath,
        out IConnectorPlugin instance)
    {
        foreach (TemplateRoute entry in snapshot.TemplateMatchers)
        {
            if (entry.Pattern.IsMatch(bindingPath))
            {
                instance = entry.Instance;
                return true;
            }
        }
        instance = null!;
        return false;
    }

    /// <summary>
    /// Per-instance status — sourced from the instance registry (durable
    /// identity/metadata, including retained faulted/suspended records whose
    /// <c>Instance</c> is null).
    /// </summary>
    public IReadOnlyList<PluginStatus> GetStatuses()
        => _instances.All().Select(r => new PluginStatus(
            r.InstanceId,
            r.Binding.TypeName,
            r.Binding.DirectoryName,
            r.Binding.Version,
            r.Instance?.Datasource.Describe().Sum(d => d.BindingPaths.Count) ?? 0,
            PluginStatusMapper.ToStatus(_runtime.Get(r.InstanceId), enabled: true)))
        .ToArray();

    /// <summary>
    /// Snapshot of unloading foreign contexts the watchdog has detected
    /// (Path B contexts that haven't completed their deferred Unloading).
    /// </summary>
    public IReadOnlyList<UnloadingContextStatus> GetUnloadStatuses()
        => _host.GetUnloadStatuses();

    /// <summary>Force an immediate watchdog sweep. Test hook.</summary>
    internal void ForceUnloadSweep() => _host.ForceUnloadSweep();

    /// <summary>
    /// Initializes the plugin engine, runs the first reconcile, starts the
    /// connection monitor and the retry pump, and arms <see cref="ChangeToken.OnChange"/> on the
    /// configuration's reload token so every configuration change resets
    /// the retry schedules and runs a reconcile pass.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        _applicationStopping = cancellationToken;
        await _host.InitializeAsync(cancellationToken).ConfigureAwait(false);

        // First reconcile under the engine's exclusive lock — ordering
        // with a concurrent reload callback happens inside
        // RunExclusiveAsync.
        await _host.RunExclusiveAsync(
            ct => ReconcileUnderLockAsync(ct),
            cancellationToken).ConfigureAwait(false);

        _connectionMonitor.Start();
        _retryPump = RetryPumpAsync(
            CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, cancellationToken).Token);

        _configChangeSubscription = ChangeToken.OnChange(
            () => _configuration.GetReloadToken(),
            () => Task.Run(async () =>
            {
                // A real edit is the operator's unambiguous "retry now".
                // Reset the retry schedules so the reconcile probes
                // every instance immediately.
                _runtime.ResetAllRetries();
                try
                {
                    await ReconcileAsync(_applicationStopping).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // A transient parse error from a partially-written
                    // file must not kill the watch.
                    _log.LogError(ex, "Configuration-driven reconcile failed.");
                }
            }));
    }

    /// <summary>
    /// Retry pump: sleeps until the earliest pending retry (#1600) and runs
    /// a reconcile once it is due.
    /// </summary>
    private async Task RetryPumpAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            // Align the tick with the earliest pending retry so a slow
            // fixed cadence doesn't delay a freshly-faulted instance's
            // first retry by a whole interval. Bounded: floor 1s, ceiling
            // 30s.
            DateTimeOffset? earliest = _runtime.EarliestNextAttempt();
            TimeSpan sleep = earliest is null
                ? TimeSpan.FromSeconds(30)
                : earliest.Value - DateTimeOffset.UtcNow;
            sleep = TimeSpan.FromSeconds(Math.Min(sleep.TotalSeconds, 30));
            sleep = TimeSpan.FromSeconds(Math.Max(sleep.TotalSeconds, 1));

            try
            {
                await Task.Delay(sleep, stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (_runtime.EarliestNextAttempt() is { } due && due <= DateTimeOffset.UtcNow)
            {
                Interlocked.Increment(ref _pumpReconcileCount);
                try
                {
                    await ReconcileAsync(stopping).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Retry reconcile failed; the retry pump continues.");
                }
            }
        }
    }

    /// <summary>External reconcile driver. Thread-safe (runs under the
    /// host's exclusive section).</summary>
    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        await _host.RunExclusiveAsync(
            ct => ReconcileUnderLockAsync(ct),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Programmatic reload of a single plugin directory under the engine's
    /// exclusive lock. Serializes against reconcile/other reloads.
    /// </summary>
    public Task ReloadPluginDirectoryAsync(
        string directoryName,
        CancellationToken cancellationToken)
    {
        return _host.ReloadDirectoryAsync(directoryName, cancellationToken);
    }

    /// <summary>
    /// Engine reload callback: reconcile, which rebinds instances whose
    /// binding was replaced. Runs under the engine's exclusive lock.
    /// </summary>
    private Task OnEngineBindingsChangedAsync(
        ReloadedBindings<IConnectorPluginModule> _,
        CancellationToken ct)
    {
        return ReconcileUnderLockAsync(ct);
    }

    /// <summary>
    /// Engine observer (#1551): true when any deployed instance references
    /// the (outgoing) binding, so the engine retains rather than discards
    /// an in-use context across a leftover-sweep reload.
    /// </summary>
    private bool IsEngineBindingInUse(ModuleBinding<IConnectorPluginModule> binding)
        => AnyInstanceUsesBinding(binding);

    /// <summary>
    /// Marks the instance so the next rebuild picks fresh descriptors,
    /// then dispatches a rebuild off-thread (the instance already holds
    /// its lock when the plugin fires this event, so a synchronous
    /// rebuild would recursively deadlock on it). Last-writer-wins: rapid
    /// successive events coalesce through the next rebuild.
    /// </summary>
    private void OnInstanceDescriptorsChanged(IConnectorPlugin instance)
    {
        if (_disposed)
            return;
        _instancesNeedingSnapshotRebuild[instance.Id] = 0;

        // Hop off the lock-holding thread: rebuild runs under our own
        // exclusive lock so it queues cleanly behind any in-flight
        // reconcile/reload.
        _ = Task.Run(async () =>
        {
            try
            {
                await _host.RunExclusiveAsync(_ =>
                    {
                        // Drain the dirty set inside the exclusive lock so
                        // an event arriving between the drain and the
                        // rebuild can't strand its routes (#1563 hunt).
                        if (_instancesNeedingSnapshotRebuild.IsEmpty)
                            return Task.CompletedTask;
                        _instancesNeedingSnapshotRebuild.Clear();

                        // Rebuild the snapshot end-to-end; simplest and
                        // correct.
                        RebuildSnapshotUnderLock();
                        return Task.CompletedTask;
                    },
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Snapshot rebuild after DescriptorsChanged failed.");
            }
        });
    }

    /// <summary>
    /// Snapshot of live module bindings keyed by plugin
    /// type. Mirrors Atlas's <c>SnapshotModuleBindingsByType</c>; enables
    /// the supervisor's reconcile to resolve an instance's configured
    /// <c>type</c> against the deployed plugin modules.
    /// </summary>
    private Dictionary<string, ModuleBinding<IConnectorPluginModule>> SnapshotModulesByType()
    {
        Dictionary<string, ModuleBinding<IConnectorPluginModule>> byType = new(StringComparer.Ordinal);
        foreach (string type in _host.GetModules().Keys)
        {
            if (_host.TryGetBinding(type, out ModuleBinding<IConnectorPluginModule>? binding) && binding is not null)
            {
                byType[type] = binding;
            }
        }
        foreach ((string type, ModuleBinding<IConnectorPluginModule> b) in _inProcessModulesByType)
        {
            byType[type] = b;
        }
        return byType;
    }

    // === Internals ======================================================

    private async Task ReconcileUnderLockAsync(CancellationToken cancellationToken)
    {
        Dictionary<string, ModuleBinding<IConnectorPluginModule>> modulesByType = SnapshotModulesByType();
        List<DesiredEntry> desired = ReadDesiredEntries();

        bool snapshotMayHaveChanged = false;
        HashSet<string> seenIds = new(StringComparer.Ordinal);

        foreach (DesiredEntry entry in desired)
        {
            seenIds.Add(entry.Id);
            if (!modulesByType.TryGetValue(entry.Type, out ModuleBinding<IConnectorPluginModule>? binding))
            {
                PluginInstanceRuntime? existingRuntime = _runtime.Get(entry.Id);
                if (existingRuntime is not null && existingRuntime.State == PluginInstanceState.Suspended)
                {
                    continue;
                }
                // Due-gate = the shared PluginRuntimeStore.IsRetryDue.
                if (existingRuntime is not null
                    && existingRuntime.State == PluginInstanceState.Faulted
                    && existingRuntime.NextAttemptUtc.HasValue
                    && !_runtime.IsRetryDue(entry.Id, DateTimeOffset.UtcNow))
                {
                    continue;
                }

                _log.LogWarning(
                    "Plugin instance '{Id}' references unknown Type '{Type}'; no module loaded for it. " +
                    "Skipping until the corresponding plugin DLL is dropped under '{Plugins}'.",
                    entry.Id, entry.Type, _options.PluginsPath);

                if (await _deployer.UndeployAsync(entry.Id, OnInstanceRemoving, cancellationToken).ConfigureAwait(false))
                {
                    snapshotMayHaveChanged = true;
                    await RecordActivityAsync(entry.Id, entry.DisplayName, entry.Type, ActivityReason.VerdictFaulted,
                        "Faulted", $"No plugin module loaded for type '{entry.Type}'.");
                }
                // Mark the runtime Faulted so the supervisor's verdict is
                // queryable from the host's status endpoint and the retry
                // pump rewakes when the missing DLL hot-reloads in.
                _runtime.SetFaulted(
                    entry.Id,
                    entry.Type,
                    $"No plugin module loaded for type '{entry.Type}'.",
                    configHash: "",
                    bindingVersion: 0);
                continue;
            }

            // Decide: skip, recreate, or create?
            ActivityReason successReason = ActivityReason.VerdictCreated; // overridden per branch below
            PluginInstanceRecord? existing = _instances.ResolveRetained(entry.Id);
            if (existing is not null)
            {
                bool typeMatches                    = string.Equals(existing.Binding.TypeName, entry.Type, StringComparison.Ordinal);
                bool versionMatches = existing.Binding.Version == binding.Version;
                bool isFaulted                      = existing.Instance is null;
                bool aliasMatches                   = string.Equals(
                    existing.Context.Alias,
                    string.IsNullOrWhiteSpace(entry.Alias) ? null : entry.Alias,
                    StringComparison.Ordinal);
                if (typeMatches && versionMatches && aliasMatches && !isFaulted)
                {
                    if (!string.Equals(existing.DisplayName, entry.DisplayName, StringComparison.Ordinal))
                    {
                        // A rename is a metadata-only verdict: rebind the
                        // route on the existing instance, never recycle.
                        PluginInstanceRecord renamed = new(existing.InstanceId, existing.Binding, existing.Context, existing.Instance, entry.DisplayName);
                        _instances.Set(entry.Id, renamed);
                    }
                    continue;
                }   // no change required
                bool retryDue                       = typeMatches && versionMatches && aliasMatches && isFaulted;

                // A faulted/suspended instance with an unchanged config
                // resumes ONLY via the runtime's own retry verdict —
                // re-applying it would be restart-storm exposure (#1600).
                if (isFaulted && retryDue)
                {
                    PluginInstanceRuntime? runtimeState = _runtime.Get(entry.Id);
                    // Suspended = retry exhausted until a config edit.
                    if (runtimeState is not null && runtimeState.State == PluginInstanceState.Suspended)
                        continue;
                    if (runtimeState is not null && runtimeState.State == PluginInstanceState.Faulted
                        && runtimeState.NextAttemptUtc.HasValue
                        && !_runtime.IsRetryDue(entry.Id, DateTimeOffset.UtcNow))
                        continue;
                }
                else if (isFaulted)
                {
                    // Changed config for a faulted instance: start a fresh
                    // retry ladder.
                    _runtime.ResetRetries(entry.Id);
                }

                // Fall through: rebind to new Binding or Config.
                bool resumingFaulted                = isFaulted;
                successReason                    = resumingFaulted ? ActivityReason.VerdictResumed : ActivityReason.VerdictRebound;
                await _deployer.UndeployAsync(entry.Id, OnInstanceRemoving, cancellationToken).ConfigureAwait(false);
                snapshotMayHaveChanged              = true;
            }
            else
            {
                // Fresh id that resumes after a restart-parked record:
                // the restart reset the retry ladder, so this is a real
                // retry — resume like a faulted instance.
                PluginInstanceRuntime? existingRuntime = _runtime.Get(entry.Id);
                if (existingRuntime is { State: PluginInstanceState.Faulted or PluginInstanceState.Suspended })
                {
                    _runtime.ResetRetries(entry.Id);
                    successReason = ActivityReason.VerdictResumed;
                }
            }

            await CreateInstanceUnderLockAsync(entry, binding, successReason, cancellationToken).ConfigureAwait(false);
            snapshotMayHaveChanged = true;
        }

        // Phase 2: teardown instances no longer in config.
        PluginInstanceRecord[] toTearDown = _instances.All().Where(r => !seenIds.Contains(r.InstanceId)).ToArray();
        foreach (PluginInstanceRecord record in toTearDown)
        {
            _instances.Remove(record.InstanceId);
        }
        foreach (PluginInstanceRecord record in toTearDown)
        {
            string recordType                    = record.Binding.TypeName;
            // Intentional removal; an id still in config towards another
            // Context is a cross-boundary move, not a delete (#1568).
            ActivityReason reason = ConfigHasId(record.InstanceId)
                ? ActivityReason.VerdictRehomed
                : ActivityReason.VerdictDeleted;
            await _deployer.TeardownAsync(record, OnInstanceRemoving, cancellationToken).ConfigureAwait(false);
            _runtime.Remove(record.InstanceId);
            snapshotMayHaveChanged              = true;
            await RecordActivityAsync(record.InstanceId, record.DisplayName, recordType, reason, "Stopped");
        }

        // Stale runtime entries for ids that disappeared from config
        // without a registry record. Defensive.
        foreach (string id in _runtime.Snapshot().Keys.Where(id => !seenIds.Contains(id)).ToArray())
        {
            _runtime.Remove(id);
        }

        if (snapshotMayHaveChanged)
        {
            RebuildSnapshotUnderLock();
        }
    }

    /// <summary>
    /// Hook an instance's <c>DescriptorsChanged</c> and attach the host's
    /// sink when the deployer creates it.
    /// </summary>
    private void OnInstanceCreated(IConnectorPlugin instance)
    {
        instance.DescriptorsChanged += OnInstanceDescriptorsChanged;
        TryAttachSink(instance.Datasource, instance.Id);
    }

    /// <summary>Unhook a dying instance's <c>DescriptorsChanged</c> — the
    /// counterpart to <see cref="OnInstanceCreated"/>, passed to every
    /// <see cref="IConnectorDeployer"/> dispose/teardown path.</summary>
    private void OnInstanceRemoving(IConnectorPlugin instance)
    {
        instance.DescriptorsChanged -= OnInstanceDescriptorsChanged;
    }

    private async Task CreateInstanceUnderLockAsync(
        DesiredEntry entry,
        ModuleBinding<IConnectorPluginModule> binding,
        ActivityReason successReason,
        CancellationToken cancellationToken)
    {
        DeployOutcome outcome = await _deployer.DeployAsync(entry, OnInstanceCreated, cancellationToken).ConfigureAwait(false);

        if (outcome.Abandoned)
        {
            _log.LogInformation(
                "Create of plugin instance '{Id}' abandoned: the host is shutting down.",
                entry.Id);
            return;
        }

        if (outcome.Started)
        {
            _runtime.SetRunning(
                entry.Id,
                binding.TypeName,
                configHash: "",
                bindingVersion: binding.Version);
            _log.LogInformation(
                "Plugin instance '{Id}' ('{Name}', Type '{Type}', binding v{Version}) created.",
                entry.Id, entry.DisplayName, binding.TypeName, binding.Version);
            await RecordActivityAsync(entry.Id, entry.DisplayName, binding.TypeName, successReason, "Running");
        }
        else
        {
            _runtime.SetFaulted(
                entry.Id,
                binding.TypeName,
                outcome.FailureReason ?? "",
                configHash: "",
                bindingVersion: 0);

            // Read back the runtime entry to learn attempt count + next-attempt
            // time. failureReason is the exception's message; the structured
            // entry surfaces the state for queryability.
            PluginInstanceRuntime? runtime = _runtime.Get(entry.Id);
            if (runtime is not null && runtime.State == PluginInstanceState.Suspended)
            {
                _log.LogError(
                    "Failed to create plugin instance '{Id}' of Type '{Type}' after {Failures} consecutive attempts. " +
                    "It is SUSPENDED and will not be retried automatically; edit its configuration to try again. Reason: {Reason}",
                    entry.Id, binding.TypeName, runtime.ConsecutiveFailures, outcome.FailureReason);
            }
            else
            {
                _log.LogError(
                    "Failed to create plugin instance '{Id}' of Type '{Type}' (attempt {Failures}). " +
                    "Next attempt at {NextAttempt:O}. Reason: {Reason}",
                    entry.Id, binding.TypeName, runtime?.ConsecutiveFailures, runtime?.NextAttemptUtc, outcome.FailureReason);
            }

            await RecordActivityAsync(entry.Id, entry.DisplayName, binding.TypeName, ActivityReason.VerdictFaulted,
                "Faulted", outcome.FailureReason);
        }
    }

    private Task RecordActivityAsync(
        string instanceId,
        string displayName,
        string type,
        ActivityReason reason,
        string outcome,
        string? detail = null)
        => _activity.RecordAsync(
            new EntityRef(instanceId, displayName, type),
            reason, outcome, detail);

    private bool ConfigHasId(string id)
    {
        IEnumerable<IConfigurationSection> children = _configuration.GetSection("connectors").GetChildren();
        return children.Any(child => string.Equals(child.Key, id, StringComparison.Ordinal));
    }

    /// <summary>
    /// Rebuilds the path → instance dictionary, descriptors list, and
    /// compiled template list from each instance's current
    /// <see cref="IConnectorPlugin.Datasource"/>. Resolution order
    /// mirrors Atlas's <c>RebuildSnapshotUnderLock</c>: exact match
    /// first, then compiled-template match via <see
    /// cref="TemplateCompiler"/>.
    /// </summary>
    private void RebuildSnapshotUnderLock()
    {
        List<DatasourceDescriptor> descriptors = new();
        Dictionary<string, IConnectorPlugin> byPath = new(StringComparer.Ordinal);
        List<TemplateRoute> templates =new();
        IReadOnlyList<PluginInstanceRecord> instances = _instances.Snapshot();

        foreach (PluginInstanceRecord record in instances)
        {
            if (record.Instance is null)
                continue;                    // creation failed; nothing routable

            IReadOnlyList<DatasourceDescriptor> instanceDescriptors;
            try
            {
                instanceDescriptors = record.Instance.Datasource.Describe();
            }
            catch (Exception ex)
            {
                _log.LogError(
                    ex,
                    "Plugin instance '{Id}' (Type '{Type}') threw from Describe(); skipping its routes.",
                    record.InstanceId, record.Binding.TypeName);
                continue;
            }

            foreach (DatasourceDescriptor raw in instanceDescriptors)
            {
                DatasourceDescriptor descriptor = WithConfiguredAlias(raw, record);
                descriptors.Add(descriptor);
                foreach (string path in descriptor.BindingPaths)
                {
                    if (byPath.TryGetValue(path, out IConnectorPlugin? existing))
                    {
                        _log.LogWarning(
                            "Binding path '{Path}' is claimed by instance '{Existing}' and again by instance '{New}'; " +
                            "last writer wins. Namespace your binding paths by InstanceId to avoid collisions.",
                            path, FindInstanceId(instances, existing) ?? "?", record.InstanceId);
                    }
                    byPath[path] = record.Instance;
                }
                // DatasourceDescriptor.Templates is non-nullable per the
                // record contract, but descriptors synthesized in tests
                // (notably Moq defaults) can leave the property null on
                // the default-value path. Coalesce instead of null-forgive
                // so we don't NRE; matches Atlas's RebuildSnapshotUnderLock.
                IReadOnlyList<string> templateStrings = descriptor.Templates ?? Array.Empty<string>();
                foreach (string template in templateStrings)
                {
                    try
                    {
                        Regex pattern = TemplateCompiler.Compile(template);
                        templates.Add(new TemplateRoute(pattern, record.Instance, template));
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(
                            ex,
                            "Plugin instance '{Id}' advertised an invalid template '{Template}'; skipping. " +
                            "The plugin should reject malformed templates at config-load — surfacing here means " +
                            "it slipped through.",
                            record.InstanceId, template);
                    }
                }
            }
        }

        Volatile.Write(ref _routes, new RoutingSnapshot(descriptors, byPath, templates));

        try
        {
            RoutesChanged?.Invoke();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "RoutesChanged subscriber threw.");
        }
    }

    private static DatasourceDescriptor WithConfiguredAlias(DatasourceDescriptor descriptor, PluginInstanceRecord record)
    {
        if (!string.IsNullOrWhiteSpace(descriptor.Alias))
            return descriptor;

        string? alias = record.Context.Alias;
        return alias is null ? descriptor : descriptor with { Alias = alias };
    }

    private static string? FindInstanceId(
        IReadOnlyCollection<PluginInstanceRecord> instances,
        IConnectorPlugin instance)
        => instances.FirstOrDefault(r => ReferenceEquals(r.Instance, instance))?.InstanceId;

    /// <summary>
    /// True when any local <c>IConnectorPlugin</c> instance uses
    /// <paramref name="binding"/> as its current deployment — the engine
    /// observer <see cref="IsEngineBindingInUse"/> forwards here so a
    /// leftover-sweep reload of an in-use context is retained, not discarded.
    /// </summary>
    private bool AnyInstanceUsesBinding(ModuleBinding<IConnectorPluginModule> binding)
        => _instances.IsModuleInUse(binding);

    /// <summary>
    /// Register a pre-instantiated <see cref="IConnectorPluginModule"/> with
    /// this supervisor. Does NOT call <c>module.StartAsync</c>; the caller is
    /// responsible for host shutdown via <c>module.DisposeAsync</c>.
    ///
    /// <para>
    /// Runs under the host engine's <c>RunExclusiveAsync</c> so module
    /// registration can't interleave with a concurrent reload or with the
    /// reconcile that follows.
    /// </para>
    /// </summary>
    internal async Task RegisterInProcessModuleAsync(
        IConnectorPluginModule module,
        string directoryName,
        CancellationToken cancellationToken,
        long version = 1)
    {
        await _host.RunExclusiveAsync(async ct =>
        {
            ModuleBinding<IConnectorPluginModule> binding = new(
                DirectoryName: directoryName,
                MainAssemblyPath: string.Empty,
                LoadContext: null!,
                Module: module,
                Version: version);
            _inProcessModulesByType[module.TypeName] = binding;

            // Inline reconcile under the lock — calling ReconcileAsync here
            // would deadlock on the host's exclusive lock.
            await ReconcileUnderLockAsync(ct).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the materialized <c>Connectors</c> configuration section and
    /// projects each id-keyed entry into a
    /// <see cref="DesiredEntry"/>. Skips malformed and disabled entries
    /// rather than aborting the whole reconcile — one bad row
    /// shouldn't tank the rest of the tree.
    /// </summary>
    private List<DesiredEntry> ReadDesiredEntries()
    {
        IConfigurationSection section = _configuration.GetSection("connectors");
        IConfigurationSection[] children = section.GetChildren().ToArray();
        List<DesiredEntry> entries = new(children.Length);
        HashSet<string> seenIds = new(StringComparer.Ordinal);

        foreach (IConfigurationSection child in children)
        {
            string rawKey = child.Key;

            // Id-keyed object shape is the ONLY valid one (#1283). A numeric
            // key means 'Connectors' is still the pre-#1283 ARRAY — this file
            // predates the cutover. Surface it rather than materialize a
            // bogus instance named "0".
            if (int.TryParse(rawKey, out _))
            {
                _log.LogError(
                    "Connector entry '{Key}' is keyed by a number, which means 'Connectors' is still an " +
                    "ARRAY — this connector.config predates the id-keyed shape (#1283). Refusing to load " +
                    "it rather than materializing an instance identified '{Key}'. Delete the stale " +
                    "file so the shipped template re-materializes, or hand-migrate it.",
                    rawKey, rawKey);
                continue;
            }

            string? type = child["type"];
            bool enabled = child.GetValue("enabled", true);

            if (string.IsNullOrWhiteSpace(type))
            {
                _log.LogWarning(
                    "Connector entry '{Id}' is missing Type; skipping.",
                    rawKey);
                continue;
            }
            if (!enabled)
            {
                continue;
            }
            if (!seenIds.Add(rawKey))
            {
                _log.LogWarning(
                    "Duplicate connector id '{Id}'; ignoring the duplicate.",
                    rawKey);
                continue;
            }

            entries.Add(new DesiredEntry(
                Id: rawKey,
                Type: type,
                Alias: child["alias"],
                Name: child["name"]));
        }

        return entries;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        _configChangeSubscription?.Dispose();
        await _connectionMonitor.DisposeAsync().ConfigureAwait(false);

        await _lifetime.CancelAsync().ConfigureAwait(false);
        if (_retryPump is not null)
        {
            try
            {
                await _retryPump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _log.LogWarning("Retry pump did not finish within 5s of shutdown; continuing teardown.");
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown.
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Retry pump faulted before shutdown.");
            }
        }

        // Take a snapshot first and remove every record from the registry
        // before tearing the instances down.
        IReadOnlyList<PluginInstanceRecord> snapshot = _instances.All();
        foreach (PluginInstanceRecord record in snapshot)
        {
            _instances.Remove(record.InstanceId);
        }

        foreach (PluginInstanceRecord record in snapshot)
        {
            await _deployer.TeardownAsync(record, OnInstanceRemoving, CancellationToken.None).ConfigureAwait(false);
        }

        Volatile.Write(ref _routes, RoutingSnapshot.Empty);

        await _host.DisposeAsync().ConfigureAwait(false);
        _lifetime.Dispose();
    }
}
