using MediatR;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Selravo.Collector.Application.Instances;
using Selravo.Collector.Plugins;
using Selravo.Core.Activity;
using Selravo.Core.Auth;
using Selravo.Core.Plugins;
using Selravo.Core.Plugins.Abstractions;

namespace Selravo.Collector;

/// <summary>
/// Collector supervisor: reconciles the deployed plugin instances against the configured rows. Entity activity records carry the structural fingerprint
/// of the assigned links so historian-driven config changes appear as <see cref="ActivityReason.ConfigChanged"/>.
/// </summary>
public sealed class CollectorSupervisor : IAsyncDisposable
{
    private const string Component = "CollectorSupervisor";

    private readonly ILogger<CollectorSupervisor> _logger;
    private readonly ConfigService _configService;
    private readonly IMediator _mediator;
    private readonly IActivityRecorder _activity;
    private readonly CollectorPluginHost _pluginManager;
    private readonly PluginInstanceRegistry<CollectorInstance> _registry;
    private readonly PluginRuntimeStore _runtime;
    private readonly ICollectorDeployer _deployer;
    private readonly CancellationToken _applicationStopping;
    private Task? _retryPump;
    private bool _disposed;

    /// <summary>
    /// Plugin-binding version lookup. Defaults to the plugin host's binding version;
    /// tests inject a stub so this class can be exercised without the plugin host.
    /// </summary>
    private readonly Func<string, long> _bindingVersionOf;

    // Reconciles take a collapsing gate (see ReconcileAsync) rather than queueing on a lock: every trigger fans into one at-most-one-in-flight
    // pass, so a config-change storm runs the loop a handful of times instead of once per trigger back-to-back.
    private int _reconciling;
    /// <summary>Set by a trigger that arrives during a pass; the pass loops once more when it is observed.</summary>
    private int _dirty;

    public CollectorSupervisor(
        ConfigService configService,
        ILogger<CollectorSupervisor> logger,
        ILoggerFactory loggerFactory,
        IMediator mediator,
        IActivityRecorder activity,
        CollectorPluginHost pluginManager,
        PluginInstanceRegistry<CollectorInstance> registry,
        PluginRuntimeStore runtime,
        ICollectorDeployer deployer,
        IServiceProvider provider,
        Func<string, long>? bindingVersionOf = null)
    {
        _bindingVersionOf = bindingVersionOf ?? (type => pluginManager.GetBindingVersion(type));
        _configService = configService;
        _logger = logger;
        _mediator = mediator;
        _activity = activity;
        _pluginManager = pluginManager;
        _registry = registry;
        _runtime = runtime;
        _deployer = deployer;

        // Status push on every runtime transition. PushStatus is best-effort and never blocks the supervisor, so the listen dashboard
        // sees a Starting/Retrying/Faulted/Running transition as it happens.
        _runtime.Changed += PushStatus;

        // Deploys run under the host's ApplicationStopping token, so a host shutdown cancels in-flight deploys.
        var lifetime = provider.GetService<IHostApplicationLifetime>();
        if (lifetime is null)
        {
            _logger.LogCritical("{Component} could not resolve application lifetime", Component);
            // Returning here skips every subscription below. No config-change or module-reload
            // reconcile is wired, no startup pass runs, and no retry pump starts.
            // _applicationStopping stays the default token, which never cancels.
            return;
        }
        _applicationStopping = lifetime.ApplicationStopping;

        // A config file change triggers a graceful reconcile, so the config · PLC connections etc, can all be updated without a hard collector restart.
        _configService.ConfigChanged += async (_, _) =>
        {
            // The admin has just changed the rows, so the restart contract changes too: a row that was faulted
            // gets a fresh ladder the moment it's edited (or added, or removed).
            _runtime.ResetAllRetries();
            // Retries are reset before the pass, so every edited, added or removed row is judged
            // on a clean ladder during this same reconcile.
            await ReconcileAsync();
        };

        // isModuleInUse lets the plugin host ask whether any registered instance still depends on
        // a module before it acts on that module.
        _pluginManager.SetReconcileHooks(
            onModulesReconciled: async (_, __) => await ReconcileAsync(),
            isModuleInUse: module => _registry.IsModuleInUse(module));

        // Import and delete stop the instance with waitForTeardown: true before the config row changes, so
        // the following reconcile finds no deployed instance for that id.
        _configService.OnBeforeInstanceMutation = (id, _) => StopAndDisposeAsync(id);

        // The startup pass is not awaited. Its failures are logged inside ReconcileAsync's loop,
        // not surfaced to the constructor.
        ReconcileAsync();  // fire-and-forget

        // The pump stops when either the supervisor's own token (cancelled in DisposeAsync) or
        // host shutdown fires.
        _retryPump = RetryPumpAsync(CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, _applicationStopping).Token);
    }

    // True when the persisted config row for the instance is active. Reads the live ConfigService.Configs snapshot
    // so a config-file change flips the flag without waiting for the next reconcile pass.
    private bool ConfiguredActive(string id) =>
        _configService.Configs?.FirstOrDefault(c => c.Id == id)?.Active ?? false;

    // Publishes one best-effort instance status snapshot. Fire-and-forget; never blocks the supervisor.
    // FirstOrDefault (not SingleOrDefault): a runtime-transition push must never throw.
    private void PushStatus(string id)
    {
        try
        {
            // The lookup may find no instance, such as a configured row that is not deployed. The
            // snapshot then carries null StartedAt and zero counts instead of failing.
            var inst = _registry.All().FirstOrDefault(i => i.Id == id);
            _ = _mediator.Publish(new InstanceStateChangedNotification(
                id,
                ConfiguredActive(id),
                inst?.StartedAt,
                inst?.BufferCount ?? 0,
                inst?.TagCount ?? 0))
                .ContinueWith(t =>
                    _logger.LogDebug(t.Exception, "{Component} status push for '{Id}' failed", Component, id),
                    TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{Component} status push for '{Id}' failed", Component, id);
        }
    }

    // Re-reconciles whenever a faulted instance's retry backoff comes due, so a plugin binding that appears on disk AFTER the fault is found
    // without a config change or a collector restart. Sleeps until NextAttemptUtc (30s polls while nothing is scheduled; re-checks after each reconcile).

    private async Task RetryPumpAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            var next = _runtime.EarliestNextAttempt();
            // Waits are clamped to between 1 and 30 seconds. With nothing scheduled, or an attempt
            // 90s away, the pump sleeps 30s. With an attempt already overdue it sleeps 1s, so a
            // past-due time cannot spin the loop.
            var wait = next is null ? TimeSpan.FromSeconds(30) : next.Value - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.FromSeconds(30)) wait = TimeSpan.FromSeconds(30);
            if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);

            try { await Task.Delay(wait, stopping); }
            catch (OperationCanceledException) { break; }

            // The schedule is read again after waking because the sleep may have ended at the 30s
            // cap before anything was due, or retries may have been reset meanwhile. A reconcile
            // runs only when some attempt is actually due.
            if (_runtime.EarliestNextAttempt() is { } due && due <= DateTimeOffset.UtcNow)
                await ReconcileAsync();
        }
    }

    /// <summary>Pre-mutation hook: stops and disposes an instance before an import/delete. Infallible.</summary>
    public Task StopAndDisposeAsync(string id)
    {
        _logger.LogInformation("{Component} stopping instance '{Id}' (pre-mutation)", Component, id);
        return _deployer.UndeployAsync(id, waitForTeardown: true);
    }

    // Public read-surface — controllers get _supervisor.Instances

    /// <summary>Every deployed instance, running or faulted.</summary>
    public IReadOnlyList<CollectorInstance> Instances => _registry.All();

    /// <summary>The registry snapshot the delivery hot path reads.</summary>
    public IReadOnlyList<CollectorInstance> RunningInstances => _registry.Snapshot();

    /// <summary>Lifecycle runtime for every configured row.</summary>
    public IReadOnlyDictionary<string, PluginInstanceRuntime> Runtime => _runtime.Snapshot();


    /// <summary>Full DTO for the tag browser preview and tag configuration dialogs.</summary>
    public record PreviewTagInfo(string Name, string Description, string DataType, Dictionary<string, string> Fields, Dictionary<short, string> UOM);
    /// <summary>Lightweight DTO for the tag browser list view — includes buffered count and last value.</summary>
    public record PreviewTagSummary(string Name, string Description, string DataType, Dictionary<string, string> Fields, Dictionary<short, string> UOM, int BufferedCount, object? LastValue, DateTime? LastTimestamp);

    // Tick (every ReconcileAsync call)
    //  1. Cleanup     — stop instances whose config row was removed
    //  2. Run prune   — drop runtime rows whose instance no longer exists anywhere
    //  3. Stop/Restart — for each configured row: Active=false → stop; Active=true → start (or restart on hash change)
    //  4. Run status  — publish one instance status notification per deployed instance

    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// One full reconcile pass: re-read the config, then stop or start exactly what differs. Triggered by
    /// the startup scan, a config change, the plugin host's module-reload and the
    /// supervisor's own retry pump.
    /// <para>
    /// Fans in through a collapsing gate: only one pass is ever in flight, and any trigger that
    /// arrives while it runs collapses into a single follow-up pass instead of queueing another.
    /// </para>
    /// </summary>
    internal Task ReconcileForTestAsync() => ReconcileAsync();

    private async Task ReconcileAsync()
    {
        // Mark dirty first so a trigger arriving at any point — even mid-pass, even after the loop's last dirty check — is never lost.
        Volatile.Write(ref _dirty, 1);
        // Only the caller that flips the gate from 0 to 1 runs passes. Any other caller returns at
        // once with _dirty already set, so its request is served by the running pass's loop rather
        // than waited on.
        if (Interlocked.CompareExchange(ref _reconciling, 1, 0) != 0)
        {
            _logger.LogDebug("{Component} reconcile in progress; queued a follow-up", Component);
            return;
        }

        // The loop continues only while _dirty is set and this caller wins the gate again after
        // releasing it. If another caller took the gate in between, that caller owns the follow-up
        // pass, so at most one pass ever runs.
        do
        {
            // _dirty is cleared before the pass, not after it. A trigger that lands while
            // ReconcileOnceAsync runs sets it back to 1, and the loop condition sees that and runs
            // another pass.
            try { Volatile.Write(ref _dirty, 0); await ReconcileOnceAsync(); }
            catch (Exception ex) { _logger.LogCritical(ex, "{Component} reconcile failed: {Exception}", Component, ex.Message); }
            finally { Interlocked.Exchange(ref _reconciling, 0); }
        }
        // Any trigger that raced the gap between the last dirty check and the gate release gets its pass here rather than being stranded.
        while (Volatile.Read(ref _dirty) != 0 && Interlocked.CompareExchange(ref _reconciling, 1, 0) == 0);
    }

    private async Task ReconcileOnceAsync()
    {
        // Read the config once. A missing snapshot becomes the empty set instead of throwing NRE into the loop body later.
        var configs = _configService.Configs ?? Array.Empty<CollectorInstanceConfig>();
        // Ids are compared ordinally, so ids that differ only in case count as different rows.
        var configuredIds = configs.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);

        // 1. Cleanup — stop instances whose config row was removed.
        foreach (var instance in _registry.All().Where(i => !configuredIds.Contains(i.Id)))
        {
            _logger.LogInformation("{Component} removing instance '{Id}'", Component, instance.Id);
            await RecordFromInstanceAsync(instance, ActivityReason.InstanceRemoved, "Stopped");
            // Removal undeploys with waitForTeardown: false, unlike the pre-mutation and shutdown paths,
            // which pass waitForTeardown: true.
            await _deployer.UndeployAsync(instance.Id, waitForTeardown: false);
            // The runtime row is removed after the undeploy, so any status pushes raised during
            // the undeploy can still resolve the row.
            _runtime.Remove(instance.Id);
        }

        // 2. Run-state prune — drop orphan runtime rows whose instance no longer exists anywhere.
        foreach (var orphanId in _runtime.Snapshot().Keys.Where(id => !configuredIds.Contains(id)))
            _runtime.Remove(orphanId);

        // 3. Stop / restart — only rows that differ from what is running. The hash is deliberately NOT stored for a row that didn't reach steady state:
        //    otherwise a fault whose cause came from outside the host (a binding that appears on disk later) could never be recovered without a config change.

        foreach (var config in configs)
        {
            var inst = _registry.Resolve(config.Id);
            var cur = _runtime.Get(config.Id);

            if (config.Active is false)
            {
                if (inst is not null)
                {
                    _logger.LogInformation("{Component} stopping instance '{Id}'", Component, config.Id);
                    // Stopping is published before the disable so dashboards see the transition.
                    // Disabled below is set whether or not an instance existed, so a disabled row
                    // never keeps a Failed or RetryExhausted state.
                    _runtime.SetState(config.Id, config.Type ?? "", PluginInstanceState.Stopping);
                    await _deployer.DisableAsync(config.Id);
                    await RecordAsync(config, ActivityReason.AdminStopped, "Stopped");
                }
                else
                    _logger.LogWarning("{Component} instance '{Id}' is configured but disabled ('enabled': false), so it is not running", Component, config.Id);
                _runtime.SetState(config.Id, config.Type ?? "", PluginInstanceState.Disabled);
                continue;
            }

            // A binding version of 0 means no binding exists for the type, and it never forces a
            // rebuild. There are two rebind cases. One is a running or faulted row whose recorded
            // non-zero version differs from the current one. The other is a Failed or RetryExhausted row
            // with nothing deployed that was recorded with version 0 and now has a binding.
            var bindingVersion = _bindingVersionOf(config.Type ?? "");
            // Plugin binding was replaced by a host redeploy while this instance was running. Do NOT wait for the admin to touch the config file —
            // force a full rebuild on the new binding.
            // A Failed or RetryExhausted row that never had a binding gets another ladder the moment the binding
            // materialises, even when its hash is unchanged.
            var needsRebindRestart = bindingVersion != 0
                && cur is not null
                && (cur.BindingVersion > 0 && cur.BindingVersion != bindingVersion
                    || inst is null && cur is { BindingVersion: 0, State: PluginInstanceState.Failed or PluginInstanceState.RetryExhausted });

            // A RetryExhausted row with no deployed instance stays untouched until a binding appears.
            // The rebind check above is the only way out of this state.
            if (inst is null && needsRebindRestart is false && cur?.State is PluginInstanceState.RetryExhausted)
            {
                continue;                                             // still waiting for its plugin binding to appear
            }

            // A Failed row with a scheduled NextAttemptUtc is skipped until IsRetryDue holds. A
            // Failed row without a schedule falls through and is deployed again on this pass.
            if (inst is null && needsRebindRestart is false && cur?.State is PluginInstanceState.Failed
                && cur.NextAttemptUtc is not null && !_runtime.IsRetryDue(config.Id, DateTimeOffset.UtcNow))
            {
                continue;                                             // faulted ladder, still waiting out its backoff
            }

            // Clearing the retry count here means a binding that arrives after the fault starts
            // the backoff from the first attempt, not from the exhausted ladder.
            if (inst is null && needsRebindRestart
                && cur is { State: PluginInstanceState.Failed or PluginInstanceState.RetryExhausted })
            {
                _logger.LogInformation("{Component} instance '{Id}' was {State} and its plugin binding was reloaded; retrying it now with a fresh retry ladder",
                    Component, config.Id, cur.State);
                _runtime.ResetRetries(config.Id);
            }

            var newHash = config.StructuralFingerprint(_configService.Historians, _configService.HostIdentity());
            // A restart needs both a deployed instance and a non-empty stored hash. A row with no
            // stored hash is never treated as changed; it is only started if nothing is deployed.
            var needsRestart = inst is not null && cur?.ConfigHash is { Length: > 0 } oldHash && oldHash != newHash;
            var needsRebuild = needsRebindRestart || needsRestart;

            // A deployed instance with matching hash and binding is left alone. This is what keeps
            // each pass limited to rows that differ.
            if (inst is not null && needsRebuild is false)
                continue;                                             // Already running with the right config — steady state.

            // Structural change (type or historian-links) is its own activity cause, distinct from a routine restart.
            var reason = needsRestart ? ActivityReason.ConfigChanged
                : cur is null ? ActivityReason.FirstStart
                : cur.State is PluginInstanceState.Failed ? ActivityReason.RetryAttempt
                : ActivityReason.Restarted;

            // The plain retry message is used only when no rebuild was forced. A rebuild of a
            // failed row logs its cause, a structural change or a binding reload, instead.
            if (cur?.State is PluginInstanceState.Failed && needsRebuild is false)
                _logger.LogInformation("{Component} retrying instance '{Id}' (attempt {Attempt} after the previous failure)",
                    Component, config.Id, (cur.ConsecutiveFailures) + 1);
            else if (needsRestart)
                _logger.LogInformation("{Component} rebuilding instance '{Id}': its plugin type or historian links changed", Component, config.Id);
            else if (needsRebindRestart)
                _logger.LogInformation("{Component} rebuilding instance '{Id}' against reloaded binding for type '{Type}'", Component, config.Id, config.Type);
            else if (cur is null)
                _logger.LogInformation("{Component} starting new instance '{Id}' ({Type})", Component, config.Id, config.Type);
            else
                _logger.LogInformation("{Component} restarting instance '{Id}'", Component, config.Id);

            _runtime.SetState(config.Id, config.Type ?? "", PluginInstanceState.Starting);
            // The deploy runs under the host's stopping token, so shutdown can abandon it midway.
            var outcome = await _deployer.DeployAsync(config, _applicationStopping);
            if (outcome.Abandoned)
            {
                // Host shutting down — leave the last-known state alone, no Faulted/Running event.
                _logger.LogInformation("{Component} deploy of instance '{Id}' abandoned: the host is shutting down", Component, config.Id);
                continue;
            }

            if (outcome.Started)
            {
                // The binding version is read again after the deploy, so the stored version is the
                // one in effect once the instance is running. If the binding changes later, the
                // next pass sees a mismatch and rebuilds.
                _runtime.SetRunning(config.Id, config.Type ?? "", newHash, _bindingVersionOf(config.Type ?? ""));
                // A structural change records ConfigChanged instead of Restarted.
                await RecordAsync(config, reason, "Running");
            }
            else
            {
                // The failure stores the version read before the deploy together with the new
                // hash. A later binding change can then trigger the rebind path, and a later
                // config edit compares against this hash.
                _runtime.SetFaulted(config.Id, config.Type ?? "", outcome.FailureReason ?? "unknown", newHash, bindingVersion);
                // A ladder-driven retry (Reason = RetryAttempt) prefixes the detail with the attempt number.
                var detailText = reason is ActivityReason.RetryAttempt
                    ? $"attempt {(cur?.ConsecutiveFailures ?? 0) + 1}: {outcome.FailureReason}"
                    : outcome.FailureReason ?? "";
                await RecordAsync(config, ActivityReason.DeployFailed, "Faulted", detailText);
            }
        }

        // Close out the tick with a summary log of what is running.
        var running = _registry.All();
        _logger.LogInformation("{Component} reconcile complete: {Running}/{Total} instance(s) running",
            Component, running.Count(i => i.IsActive), running.Count);

        // Publish one status snapshot per instance so the Manage → Status dashboard (etc) updates as soon as an instance starts, stops, or its
        // buffer fills — without waiting for the operator's next timer tick.
        foreach (var inst in running)
        {
            // These publishes are awaited, unlike PushStatus. A handler failure here propagates
            // and ends the pass through the catch in ReconcileAsync.
            await _mediator.Publish(new InstanceStateChangedNotification(
                inst.Id,
                ConfiguredActive(inst.Id),
                inst.StartedAt,
                inst.BufferCount,
                inst.TagCount));
        }
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // A second dispose returns at once, so instances are never undeployed twice.
        if (_disposed) return;
        _disposed = true;
        _runtime.Changed -= PushStatus;
        // Cancelling the supervisor token wakes the retry pump from its delay so it can exit.
        await _lifetime.CancelAsync();

        // Wait for the retry pump to finish before undeploying
        if (_retryPump is { } pump)
        {
            try
            {
                // The pump is given up to 5s. Teardown continues even if the pump is still inside
                // a reconcile.
                await pump.WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("{Component} retry pump did not finish within 5s of shutdown; continuing teardown.", Component);
            }
            catch (OperationCanceledException)
            {
                // Expected — the linked token fired.
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "{Component} retry pump faulted before shutdown.", Component);
            }
        }

        var runningInstances = _registry.All();
        _logger.LogInformation("{Component} stopping {Count} instance(s)", Component, runningInstances.Count);
        // Shutdown undeploys with waitForTeardown: true for every instance the registry still holds,
        // whether running or faulted.
        foreach (var inst in runningInstances)
            await _deployer.UndeployAsync(inst.Id, waitForTeardown: true);

        _lifetime.Dispose();
    }

    // Record an activity fact for one collector instance, identified by its config row. Invoked from the reconcile loop.
    private Task RecordAsync(CollectorInstanceConfig config, ActivityReason reason, string outcome, string? detail = null)
        => _activity.RecordAsync(
            new EntityRef(config.Id, config.Name, config.Type ?? string.Empty),
            reason, outcome, detail);

    // Record an activity fact using the registry instance, for the cleanup path that carries
    // the running entity instead of a config row.
    private Task RecordFromInstanceAsync(CollectorInstance inst, ActivityReason reason, string outcome, string? detail = null)
        => _activity.RecordAsync(
            new EntityRef(inst.Id, inst.Name, inst.Type ?? string.Empty),
            reason, outcome, detail);
}
