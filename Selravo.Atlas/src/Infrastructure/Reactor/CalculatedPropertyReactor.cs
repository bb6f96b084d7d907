using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Reactor;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.Infrastructure.Reactor;

/// <summary>
/// Owns the lifecycle of every <see cref="CalculatedPropertyWorker"/> across the resident
/// Worlds. Subscribes to <see cref="IWorldCacheEvents"/>; on
/// <see cref="WorldStored"/> starts one worker per calc component listed in the World's
/// <see cref="PropertyDependencyIndex"/>; on <see cref="WorldInvalidated"/> stops
/// the World's workers.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why this lives outside <see cref="IWorldCache"/>:</b> hooking worker-start into the cache
/// would drag a <see cref="IPropertyChangeBus"/> + a <see cref="FunctionRegistry"/>
/// into every cache instantiation (including unit tests that just want to
/// round-trip a cached world). Keeping the reactor as a separate consumer of
/// the cache's events keeps the cache's responsibility narrow and lets
/// callers choose when calc workers are running.
/// </para>
/// <para>
/// <b>Lifecycle ordering:</b> on recompile we start the replacement workers
/// FIRST and then stop the old ones. Stopping before starting would leave the
/// World without reactor coverage during the swap window.
/// </para>
/// </remarks>
public sealed class CalculatedPropertyReactor : IAsyncDisposable
{
    private readonly IWorldCache _worldCache;
    private readonly IWorldCacheEvents _worldCacheEvents;
    private readonly IPropertyChangeBus _bus;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<CalculatedPropertyReactor> _log;

    /// <summary>
    /// Map from (branch, domain) → workers running for that World. Concurrent
    /// because WorldStored / WorldInvalidated can fire
    /// concurrently from the cache's eviction sweep + on-demand compile paths.
    /// </summary>
    private readonly ConcurrentDictionary<(string branch, string domain),
                                          IReadOnlyList<CalculatedPropertyWorker>> _runningByWorld = new();

    /// <summary>0 = alive, 1 = disposed. CAS-guarded against double-DisposeAsync.</summary>
    private int _disposed;

    /// <summary>
    /// Subscribing before enumerating existing Worlds means a World stored in between is handled by
    /// both paths; the later assignment replaces the earlier worker list for that key.
    /// </summary>
    public CalculatedPropertyReactor(
        IWorldCache worldCache,
        IWorldCacheEvents worldCacheEvents,
        IPropertyChangeBus bus,
        ILoggerFactory loggerFactory)
    {
        _worldCache = worldCache;
        _worldCacheEvents = worldCacheEvents;
        _bus = bus;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<CalculatedPropertyReactor>();

        _worldCacheEvents.WorldStored += HandleWorldStored;
        _worldCacheEvents.WorldInvalidated += HandleWorldInvalidated;

        // Pick up any Worlds already in the cache (e.g. the reactor was constructed after a
        // compile), so the reactor stays robust against being attached after some Worlds
        // were already cached.
        foreach (var (branch, domain, _) in _worldCache.List())
        {
            var cached = _worldCache.Get(branch, domain);
            if (cached is not null)
            {
                // Workers started here for a World already tracked by a racing WorldStored
                // overwrite that entry, and the overwritten workers are not stopped.
                _runningByWorld[(cached.Branch, cached.Domain)] = StartWorkersForWorld(cached);
            }
        }
    }

    /// <summary>
    /// Snapshot of workers running for the named World. Returns an empty array if
    /// no workers are currently tracked.
    /// </summary>
    public IReadOnlyList<CalculatedPropertyWorker> GetRunningWorkers(string branch, string domain) =>
        _runningByWorld.TryGetValue((branch, domain), out var workers)
            ? workers
            : Array.Empty<CalculatedPropertyWorker>();

    /// <summary>
    /// Cache→reactor: a freshly compiled World has been stored. Start workers
    /// against the new World, then tear down the workers previously registered
    /// under the same (branch, domain), if any.
    /// </summary>
    private void HandleWorldStored(WorldStored evt)
    {
        IReadOnlyList<CalculatedPropertyWorker> newWorkers;
        try
        {
            // Workers are started before the map is touched, so if starting throws, the old
            // workers stay registered and keep running.
            newWorkers = StartWorkersForWorld(evt.Cached);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "CalculatedPropertyReactor: failed to start workers for World {Branch}/{Domain}; no calc-cell updates will fire for this World until the next recompile.",
                evt.Cached.Branch, evt.Cached.Domain);
            return;
        }

        var key = (evt.Cached.Branch, evt.Cached.Domain);
        // Read-then-set is not atomic; two stores for the same key racing here can each see the
        // same old list and one new list can be dropped untracked.
        _runningByWorld.TryGetValue(key, out var old);
        _runningByWorld[key] = newWorkers;

        // Tear the old set down AFTER handoff: the new workers are already
        // running, and stopping the old ones keeps two sets from doing
        // redundant work in parallel.
        if (old is { Count: > 0 })
        {
            // Stopping runs off the event thread so the cache's store path never waits on worker
            // shutdown; failures end up swallowed inside StopWorkersAsync.
            _ = Task.Run(() => StopWorkersAsync(old));
        }
    }

    private void HandleWorldInvalidated(WorldInvalidated evt)
    {
        // TryRemove makes each invalidation stop a given worker set at most once, even if
        // invalidations for the same World fire concurrently.
        if (_runningByWorld.TryRemove((evt.Branch, evt.Domain), out var workers) &&
            workers.Count > 0)
        {
            // Stop in the background — WorldInvalidated is raised from the cache's
            // sync Invalidate path; the workers' StopAsync is async but independent
            // of the cache lock, so we don't need to await it inline.
            _ = Task.Run(() => StopWorkersAsync(workers));
        }
    }

    /// <summary>
    /// Constructs and starts one worker per calc component of the given World,
    /// skipping range-array-input calcs.
    /// </summary>
    /// <remarks>
    /// The <see cref="FunctionRegistry"/> is read from
    /// <see cref="CachedWorld.FunctionRegistry"/>. When it has not been populated
    /// yet, or the World has no <see cref="PropertyDependencyIndex"/>, no workers
    /// are started.
    /// </remarks>
    private IReadOnlyList<CalculatedPropertyWorker> StartWorkersForWorld(CachedWorld cached)
    {
        var world = cached.World;

        if (!world.TryGetPropertyDependencyIndex(out var depIndex) || depIndex is null)
        {
            _log.LogDebug(
                "CalculatedPropertyReactor: World {Branch}/{Domain} has no PropertyDependencyIndex; no calc workers started (likely a test world built without WorldBuilder).",
                cached.Branch, cached.Domain);
            return Array.Empty<CalculatedPropertyWorker>();
        }

        var registry = cached.FunctionRegistry;
        if (registry is null)
        {
            _log.LogDebug(
                "CalculatedPropertyReactor: World {Branch}/{Domain} has no FunctionRegistry; no calc workers can resolve. Skipping.",
                cached.Branch, cached.Domain);
            return Array.Empty<CalculatedPropertyWorker>();
        }

        var workers = new List<CalculatedPropertyWorker>();
        // One logger is shared by every worker of this World instead of being created per worker.
        var workerLogger = _loggerFactory.CreateLogger<CalculatedPropertyWorker>();

        // Enumerate calc components from the precomputed index.
        foreach (var calcComp in depIndex.AllCalcComponents())
        {
            if (IsRangeArrayInputCalc(world, calcComp))
            {
                // A range-array-input calc has no per-T input cadence to subscribe to,
                // so spawning a worker for it would be dead weight. Skip cleanly.
                _log.LogDebug(
                    "CalculatedPropertyReactor: skipping range-array-input calc {CalcComp} ('{Property}') — no per-T input cadence; reachable via range queries only.",
                    calcComp, world.Components.GetName(calcComp));
                continue;
            }

            // Inputs come from the dependency index, so a worker sees only the dependencies
            // recorded when the World was compiled.
            var inputs = depIndex.GetInputs(calcComp);

            CalculatedPropertyWorker worker;
            try
            {
                worker = new CalculatedPropertyWorker(
                    world,
                    calcComp,
                    inputs,
                    _bus,
                    registry,
                    workerLogger);
                // Each worker is started before it is added; if a later constructor or Start throws,
                // the workers already started are stopped before the exception propagates.
                worker.Start();
            }
            catch
            {
                var started = workers;
                _ = Task.Run(() => StopWorkersAsync(started));
                throw;
            }
            workers.Add(worker);
        }

        _log.LogInformation(
            "CalculatedPropertyReactor: started {WorkerCount} workers for World {Branch}/{Domain}.",
            workers.Count, cached.Branch, cached.Domain);

        return workers;
    }

    private static async Task StopWorkersAsync(IReadOnlyList<CalculatedPropertyWorker> workers)
    {
        foreach (var worker in workers)
        {
            try
            {
                await worker.StopAsync().ConfigureAwait(false);
            }
            catch
            {
                // Swallow: the reactor's lifecycle is "best effort" — one
                // worker that fails to stop (already-stopped bus
                // subscription, etc.) shouldn't poison the others.
            }
        }
    }

    /// <summary>
    /// Returns true when the calc node referenced by <paramref name="calcComponentId"/>
    /// is a range-array-input calc — its compiled function declares at least one
    /// <see cref="PropRefArgSource"/> argument, and none of those arguments is classified
    /// as a per-T scalar. Such a calc has no per-T input cadence and must be evaluated
    /// via a range query rather than a per-T push worker.
    /// </summary>
    /// <remarks>
    /// The function URI and the argument list are read off the strategy node reached through
    /// the calc's <c>hasStrategy</c> relation; the arguments are classified via the World's
    /// <see cref="FieldProvenanceIndex"/>.
    /// </remarks>
    private static bool IsRangeArrayInputCalc(World world, int calcComponentId)
    {
        var componentName = world.Components.GetName(calcComponentId);
        // The strategy relation type is named per component, e.g. a component "total" is looked up
        // as "urn:atlas:vocab:hasStrategy:total".
        var stratRelType = "urn:atlas:vocab:hasStrategy:" + componentName;
        if (!world.HasRelType(stratRelType))
        {
            return false;
        }
        var stratRelId = world.GetRelTypeId(stratRelType);

        // Resolve the registered function URI and arguments on the strategy node.
        if (!world.Components.TryGetId("@strategy:functionUri", out var functionUriComponentId))
        {
            return false;
        }
        if (!world.Components.TryGetId("@strategy:arguments", out var argumentsComponentId))
        {
            return false;
        }

        // Edges are resolved at the current wall-clock time, so the classification depends on
        // which strategy edge is active when workers are started.
        var nowTicks = DateTime.UtcNow.Ticks;
        for (var i = 0; i < world.EntityCount; i++)
        {
            // The scan checks every entity for an active strategy edge and decides on the first
            // whose target is a strategy node with a function URI.
            var collected = world.TemporalEdges.GetActive(i, stratRelId, nowTicks);
            if (!collected.HasValue)
            {
                continue;
            }
            var (archetype, row) = world.GetEntity(collected.Value.TargetId);
            if (archetype.Name != "urn:atlas:vocab:CalculatedStrategyNode")
            {
                continue;
            }
            var functionUri = archetype.GetColumnUntyped(functionUriComponentId)?.GetBoxed(row) as string;
            if (string.IsNullOrEmpty(functionUri))
            {
                continue;
            }
            // Without provenance, multi-row mode or any recorded provenance for the function, the
            // calc is treated as per-T and gets a worker.
            if (!world.TryGetFieldProvenance(out var idx))
            {
                return false;
            }
            if (idx.GetFunctionMode(functionUri) != FunctionMode.MultiRow)
            {
                return false;
            }
            if (!idx.HasAnyProvenance(functionUri))
            {
                return false;
            }

            var arguments = archetype.GetColumnUntyped(argumentsComponentId)?.GetBoxed(row) as IReadOnlyList<StrategyArgument>
                ?? Array.Empty<StrategyArgument>();
            var hasPropRef = false;
            foreach (var argument in arguments)
            {
                if (argument.Source is PropRefArgSource)
                {
                    hasPropRef = true;
                    // A single scalar property reference is enough to give the calc a per-T
                    // cadence, so it is not range-array-input.
                    if (idx.ClassifyParameter(functionUri, argument.ParameterName) == ParameterMode.PointAligned)
                    {
                        return false;
                    }
                }
            }
            // Reaching here, every property-reference argument is non-scalar; a calc with no
            // property references at all returns false and still gets a worker.
            return hasPropRef;
        }

        return false;
    }

    /// <summary>
    /// Two-phase shutdown: unsubscribe from cache events first (so no NEW workers can
    /// be started by a racing <see cref="WorldStored"/>),
    /// then stop every running worker. Idempotent on double-call.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Exchange returns the prior flag, so only the first caller proceeds; later or concurrent
        // calls return at once without awaiting the first one's shutdown.
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        _worldCacheEvents.WorldStored -= HandleWorldStored;
        _worldCacheEvents.WorldInvalidated -= HandleWorldInvalidated;

        // Workers are stopped one World at a time and awaited, unlike the event handlers, so
        // disposal completes only after every tracked worker has been asked to stop.
        foreach (var set in _runningByWorld.Values)
        {
            await StopWorkersAsync(set).ConfigureAwait(false);
        }
        // Clearing happens after stopping; stores already inside HandleWorldStored when
        // unsubscribing can still add entries, which this clear then drops without stopping them.
        _runningByWorld.Clear();
    }
}
