using System.Collections.Concurrent;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Application.V2.Domains.Compilation;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Startup auto-recompile. A background service reads the persisted compiled-world registry and
/// recompiles each known domain with current data, so the world is already realized when queries arrive.
/// Connector-dependent domains (those binding to a connector rowset) cannot be recompiled yet, so they are
/// deferred and recompiled when their connector advertises.
///
/// Gated by the <see cref="CompilationOptions.AutoRecompileOnStartup"/> flag.
/// </summary>
public sealed class StartupAutoRecompileService : BackgroundService
{
    private readonly ICompiledWorldRecordStore _recordStore;
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IConnectorRegistry _connectorRegistry;
    private readonly IConnectorRegistryEvents _connectorRegistryEvents;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly CompilationOptions _options;
    private readonly ILogger<StartupAutoRecompileService> _logger;
    private readonly IWorldCacheEvents? _worldCacheEvents;

    // Domains deferred because they are connector-dependent, awaiting their connector to advertise.
    private readonly ConcurrentDictionary<(string Branch, string Domain), IReadOnlyList<string>> _pendingRecompiles = new();

    // Tracks the backgrounded advertise-handling tasks (IConnectorRegistryEvents handlers must not throw).
    // The test-only quiescence hook awaits them so tests can deterministically wait for all in-flight
    // advertise processing to drain.
    private readonly ConcurrentDictionary<Task, byte> _inflightAdvertiseHandling = new();

    /// <summary>
    /// The service subscribes to events in its constructor. An advertise that arrives before the
    /// startup pass has queued anything scans an empty pending set and does nothing.
    /// </summary>
    public StartupAutoRecompileService(
        ICompiledWorldRecordStore recordStore,
        IAtlasWriteOrchestrator orchestrator,
        IConnectorRegistry connectorRegistry,
        IConnectorRegistryEvents connectorRegistryEvents,
        IServiceScopeFactory scopeFactory,
        CompilationOptions options,
        ILogger<StartupAutoRecompileService> logger,
        IWorldCacheEvents? worldCacheEvents = null)
    {
        _recordStore = recordStore;
        _orchestrator = orchestrator;
        _connectorRegistry = connectorRegistry;
        _connectorRegistryEvents = connectorRegistryEvents;
        _scopeFactory = scopeFactory;
        _options = options;
        _logger = logger;

        // This subscription is undone in Dispose. Without that, the registry would keep calling
        // into a disposed service.
        _connectorRegistryEvents.ConnectorAdvertised += HandleConnectorAdvertised;

        // Keep the deferred-recompile queue in sync with world teardown: drop a domain's entry when its world
        // is unloaded, so a later connector advertise does not re-install a domain whose world was deliberately
        // torn down. Optional: without world-cache events this is a no-op.
        _worldCacheEvents = worldCacheEvents;
        // A domain's world can be unloaded while its entry is still pending. In that case a later
        // advertise would recompile it unless this handler removes the entry.
        if (_worldCacheEvents != null)
        {
            _worldCacheEvents.WorldInvalidated += HandleWorldInvalidated;
        }
    }

    private void HandleWorldInvalidated(WorldInvalidated evt)
    {
        // One world domain per (branch, domain); drop its queued rebind so it cannot be re-installed after
        // its world was unloaded. No-op when the domain was never queued.
        if (_pendingRecompiles.TryRemove((evt.Branch, evt.Domain), out _))
        {
            _logger.LogInformation(
                "Auto-recompile: dropped the deferred-recompile entry for {Branch}/{Domain} because its world was unloaded; a connector advertising later will not bring it back.",
                evt.Branch, evt.Domain);
        }
    }

    public override void Dispose()
    {
        _connectorRegistryEvents.ConnectorAdvertised -= HandleConnectorAdvertised;
        if (_worldCacheEvents != null)
        {
            _worldCacheEvents.WorldInvalidated -= HandleWorldInvalidated;
        }
        base.Dispose();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // When the flag is off, nothing is ever queued, but the advertise handler stays subscribed
        // and runs over an empty pending set.
        if (!_options.AutoRecompileOnStartup)
        {
            _logger.LogInformation("Auto-recompile-on-startup is disabled (Compilation:AutoRecompileOnStartup=false); skipping.");
            return;
        }

        IReadOnlyList<CompiledWorldRecord> records;
        StartupAutoRecompileOutcome outcome;
        try
        {
            records = _recordStore.LoadAll();
            if (records.Count == 0)
            {
                _logger.LogInformation("Auto-recompile: no compiled-world records to recompile.");
                return;
            }

            _logger.LogInformation("Auto-recompile: recompiling {Count} recorded domain(s)...", records.Count);
            outcome = await StartupAutoRecompile.RunDetailedAsync(
                records,
                _recordStore,
                ClassifyConnectorDependentAsync,
                CompileAsync,
                _logger,
                stoppingToken);

            // The deferred domains are queued only after the whole pass returns. An advertise that
            // arrives during the pass finds none of them pending.
            await DeferConnectorDependentAsync(outcome.Deferred, stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Auto-recompile: startup pass failed before it could complete.");
            // The error is rethrown after logging, so the hosted task faults rather than ending as
            // if it had succeeded.
            throw;
        }

        // This runs only when the pass was not aborted by an exception. The pending count read
        // inside it can already be lower, because advertise handlers may have drained entries
        // concurrently.
        LogSummary(records.Count, outcome);
    }

    private void LogSummary(int total, StartupAutoRecompileOutcome outcome)
    {
        if (outcome.Cancelled)
        {
            _logger.LogInformation(
                "Auto-recompile: startup pass cancelled after {Processed} of {Total} recorded domain(s) - {Recompiled} recompiled, {Deferred} deferred, {Failed} failed, {Pruned} pruned.",
                outcome.Processed, total, outcome.Recompiled, outcome.Deferred.Count, outcome.Failed, outcome.Pruned);
            return;
        }

        // The summary is raised to Warning when at least one record failed, and stays at
        // Information otherwise.
        _logger.Log(
            outcome.Failed > 0 ? LogLevel.Warning : LogLevel.Information,
            "Auto-recompile: startup pass complete - {Recompiled} recompiled, {Deferred} deferred as connector-dependent ({Pending} still pending a connector), {Failed} failed, {Pruned} pruned, of {Total} recorded domain(s).",
            outcome.Recompiled, outcome.Deferred.Count, _pendingRecompiles.Count, outcome.Failed, outcome.Pruned, total);
    }

    /// <summary>
    /// Records the connector-dependent domains for connector-advertised recompile, then runs an immediate
    /// connector-advertised recompile pass for connectors currently advertising, so a domain whose
    /// connector is already connected recompiles without waiting for a fresh advertise.
    /// </summary>
    private async Task DeferConnectorDependentAsync(IReadOnlyList<CompiledWorldRecord> deferred, CancellationToken stoppingToken)
    {
        if (deferred.Count == 0)
        {
            return;
        }

        foreach (var record in deferred)
        {
            Result<IReadOnlyList<string>> bindingResult;
            try
            {
                // A domain whose binding paths cannot be read is not queued. It gets no recompile
                // until the next restart, and its record stays in the store for reclassification.
                bindingResult = await GetRowsetBindingPathsAsync(record.Domain, record.Branch, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex,
                    "Auto-recompile: failed to determine connector binding paths for {Branch}/{Domain}; it will be reclassified on the next restart.",
                    record.Branch, record.Domain);
                continue;
            }

            if (bindingResult.IsFailure)
            {
                _logger.LogWarning(
                    "Auto-recompile: could not determine connector binding paths for {Branch}/{Domain} ({Reason}); it will be reclassified on the next restart.",
                    record.Branch, record.Domain, bindingResult.Error.Message);
                continue;
            }

            // The indexer overwrites any existing entry for the same branch and domain, so each
            // domain holds one set of paths.
            _pendingRecompiles[(record.Branch, record.Domain)] = bindingResult.Value;
        }

        // The queue is checked rather than the deferred list, because every binding lookup may
        // have failed and left nothing queued.
        if (_pendingRecompiles.IsEmpty)
        {
            return;
        }

        _logger.LogInformation(
            "Auto-recompile: {Count} connector-dependent domain(s) pending; will recompile as their connectors advertise.",
            _pendingRecompiles.Count);

        // Run a pending-domain pass against the connectors already advertising, so a domain whose connector
        // is already connected recompiles immediately. Any failure here is contained: the pending domains are
        // retained in _pendingRecompiles and will be recompiled on their own connector's advertise.
        try
        {
            // This catch-up scan runs with the stopping token, unlike advertise handling, which
            // uses None.
            await ConnectorDeferredRecompile.OnConnectorAdvertisedAsync(
                _pendingRecompiles,
                _recordStore,
                ResolveBindingPath,
                CompileAsync,
                _logger,
                stoppingToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex,
                "Auto-recompile: the connector-advertised catch-up scan failed; pending domain(s) will still get a chance to recompile on their own connector's next advertise.");
        }
    }

    /// <summary>
    /// Returns true when any instance map in the branch/domain is a <see cref="InstanceMapMode.RowsetTemplate"/>
    /// map, i.e. the domain binds to a connector rowset and its recompile is deferred to the
    /// connector-advertised recompile path.
    /// </summary>
    private Task<Result<bool>> ClassifyConnectorDependentAsync(string domain, string branch, CancellationToken ct) =>
        _orchestrator.ExecuteDomainReadAsync(domain, branch, persistence =>
        {
            // Classification reads the current instance maps, not the record. A domain that no
            // longer has a RowsetTemplate map is compiled directly instead of deferred.
            var stillConnectorDependent = persistence.InstanceMaps.GetAllInstanceMaps()
                .Any(def => InstanceMapExpander.DetectMode(def) == InstanceMapMode.RowsetTemplate);

            return Result.Success(stillConnectorDependent);
        }, ct);

    /// <summary>
    /// Resolves the deduplicated, non-empty binding paths of every <see cref="InstanceMapMode.RowsetTemplate"/>
    /// instance map in the branch/domain - the connector routes a deferred recompile waits on.
    /// </summary>
    private Task<Result<IReadOnlyList<string>>> GetRowsetBindingPathsAsync(string domain, string branch, CancellationToken ct) =>
        _orchestrator.ExecuteDomainReadAsync(domain, branch, persistence =>
        {
            // Only RowsetTemplate maps contribute paths. Null or empty paths are dropped, and
            // duplicates are removed by ordinal comparison, so paths that differ only in case stay
            // separate.
            var bindingPaths = persistence.InstanceMaps.GetAllInstanceMaps()
                .Where(def => InstanceMapExpander.DetectMode(def) == InstanceMapMode.RowsetTemplate)
                .SelectMany(def => def.Sources.Values.Select(s => s.BindingPath))
                .Where(bindingPath => !string.IsNullOrEmpty(bindingPath))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            return Result.Success<IReadOnlyList<string>>(bindingPaths);
        }, ct);

    /// <summary>
    /// Only whether the path resolves matters here. The resolved connector is discarded.
    /// </summary>
    private bool ResolveBindingPath(string bindingPath) =>
        _connectorRegistry.TryResolve(bindingPath, out _);

    /// <summary>
    /// Recompiles a domain through the same pipeline an explicit recompile uses (the
    /// <see cref="CompileDomainCommand"/>), in its own DI scope.
    /// </summary>
    private async Task<Result<CompileResult>> CompileAsync(string domain, string branch, CancellationToken ct)
    {
        // Each compile gets a fresh scope, so scoped services behind the mediator are created and
        // disposed per domain rather than held by this long-lived service.
        using var scope = _scopeFactory.CreateScope();
        var mediator = scope.ServiceProvider.GetRequiredService<ISender>();
        // Automatic marks the compile as started by the host rather than by a user.
        return await mediator.Send(new CompileDomainCommand(domain, branch, Automatic: true), ct);
    }

    private void HandleConnectorAdvertised(ConnectorAdvertised evt)
    {
        // IConnectorRegistryEvents.ConnectorAdvertised handlers must not throw. Fire-and-forget off the
        // registry's calling thread so the handler returns immediately.
        var handlingTask = Task.Run(async () =>
        {
            try
            {
                await ConnectorDeferredRecompile.OnConnectorAdvertisedAsync(
                    _pendingRecompiles,
                    _recordStore,
                    ResolveBindingPath,
                    CompileAsync,
                    _logger,
                    CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Auto-recompile: failed to process connector advertise from {ConnectionId} for deferred recompiles.",
                    evt.ConnectionId);
            }
        });

        // The task is added to the tracking set before its continuation is attached. If the task
        // has already finished, ExecuteSynchronously removes it straight away, so removal always
        // follows the add and never leaves a stale entry.
        _inflightAdvertiseHandling[handlingTask] = 0;
        _ = handlingTask.ContinueWith(
            static (t, state) =>
            {
                // The continuation is static and receives the dictionary through state, so it
                // captures nothing from the instance.
                var inflight = (ConcurrentDictionary<Task, byte>)state!;
                return inflight.TryRemove(t, out _);
            },
            _inflightAdvertiseHandling,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Test-only snapshot of the deferred connector-dependent domains awaiting a connector advertise.
    /// </summary>
    internal IReadOnlyDictionary<(string Branch, string Domain), IReadOnlyList<string>> PendingRecompilesForTests => _pendingRecompiles;

    /// <summary>
    /// Test-only hook. Awaits a snapshot of the currently-tracked backgrounded advertise-handling tasks,
    /// repeating until no tracked tasks remain (subsequent advertise events that arrived during the awaits
    /// are themselves tracked and awaited). Background advertise processing swallows and logs its own
    /// errors inside <see cref="HandleConnectorAdvertised"/>, so callers can rely on this to detect
    /// quiescence deterministically rather than sleeping.
    /// </summary>
    internal async Task WaitForAdvertiseHandlingQuiescenceAsync(CancellationToken ct = default)
    {
        // The loop repeats because an advertise that arrives while a snapshot is being awaited
        // adds new tasks. The method returns only when a snapshot comes back empty.
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            var snapshot = _inflightAdvertiseHandling.Keys.ToArray();
            if (snapshot.Length == 0)
            {
                return;
            }

            try
            {
                // WaitAsync lets the wait be cancelled without cancelling the handlers themselves.
                await Task.WhenAll(snapshot).WaitAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Suppress; background handler swallows and logs its own errors.
            }
        }
    }
}
