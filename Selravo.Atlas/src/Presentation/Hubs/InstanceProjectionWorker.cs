using System.Collections.Concurrent;
using System.Threading.Channels;

using Microsoft.Extensions.Logging;

using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.QueryEngine.Execution;
using Selravo.Atlas.QueryEngine.Pushdown;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Long-running worker for one logical instance (or type) in the grouped-per-instance full-row live
/// stream. Subscribes to the change bus once for each unique trigger <c>ComponentId</c> across all
/// <see cref="InstanceProjection.SeriesUnit"/>s and <see cref="InstanceProjection.ConstantUnit"/>s,
/// fans events to a per-entity buffer, and drains rows when the watermark advances or the
/// <c>allowedLatency</c> floor passes.
/// </summary>
internal sealed class InstanceProjectionWorker
{
    /// <summary>
    /// Bound for the shared merge channel; when full, the oldest queued event is dropped rather
    /// than blocking a pump, so a burst past 10,000 loses its earliest events.
    /// </summary>
    private const int MergedChannelCapacity = 10_000;

    private readonly CachedWorld _cached;
    private readonly FullRowWorkerKey _key;
    private readonly int[] _entityIds;
    private readonly HashSet<int> _entitySet;
    private readonly IReadOnlyList<InstanceProjection.SeriesUnit> _series;
    private readonly IReadOnlyList<InstanceProjection.ConstantUnit> _constants;
    private readonly IPropertyChangeBus _bus;
    private readonly IValueSubscriptionRegistry _registry;
    private readonly IPropertyRetrievalService _svc;
    private readonly TimeProvider _time;
    private readonly long _defaultAllowedLatencyTicks;
    private readonly IConnectorSubscriptionInfo _subscriptionInfo;
    private readonly ILogger _log;

    /// <summary>Compiled units, one per series, built once per instance subscribe.</summary>
    private readonly SeriesRuntime[] _seriesRuntimes;

    /// <summary>
    /// Maps a series parent compId to its compiled unit; the event classifier uses it to tell
    /// series events from constant events.
    /// </summary>
    private readonly Dictionary<int, SeriesRuntime> _seriesByComp = [];

    /// <summary>Constant-trigger component set for the event classifier.</summary>
    private readonly HashSet<int> _constantComps = [];

    /// <summary>Deduped union of series parents + constant comps, for one bus subscription each.</summary>
    private readonly int[] _triggerComponentIds;

    /// <summary>
    /// Route group for the instance or type this worker serves; rows go here without watermarks.
    /// </summary>
    private readonly string _baseGroup;

    /// <summary>
    /// Watermarks sidecar group: receives the full frame including watermarks and is the only group
    /// that gets heartbeats.
    /// </summary>
    private readonly string _wmGroup;

    // ---- pump / state ----

    private readonly Channel<PropertyChangeEvent> _merged;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<IPropertyChangeSubscription> _subs = [];
    private readonly List<Task> _pumpTasks = [];
    private Task? _runTask;

    /// <summary>Per-entity state spine, one entry per entity this worker owns.</summary>
    private readonly Dictionary<int, EntityState> _perEntity = [];

    /// <summary>
    /// Start-time resolve queue filled by <see cref="SeedState"/> and drained on the worker task after
    /// subscriptions are live. Resolving last-known series values there avoids querying the
    /// model-driven projection service on Kestrel's startup thread.
    /// </summary>
    private readonly List<(int EntityId, List<SeriesRuntime> Unresolved)> _pendingResolve = [];

    /// <summary>
    /// Ingress depth: incremented when <see cref="PumpAsync"/> hands an event to the merge channel, decremented
    /// once the loop finishes processing it.
    /// </summary>
    private long _pendingDepth;

    /// <summary>
    /// Signalled each time the worker finishes processing a batch of events and ingress has drained to zero.
    /// <see cref="WaitForQuiescenceAsync"/> blocks on it instead of sampling counters; channels serialize, so
    /// a signal cannot be missed the way a racy counter read could.
    /// </summary>
    private readonly Channel<int> _quiescence = Channel.CreateBounded<int>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });

    public InstanceProjectionWorker(
        CachedWorld cached,
        FullRowWorkerKey key,
        int[] entityIds,
        IReadOnlyList<InstanceProjection.SeriesUnit> series,
        IReadOnlyList<InstanceProjection.ConstantUnit> constants,
        IPropertyChangeBus bus,
        IPropertyRetrievalServiceFactory retrievalFactory,
        IValueSubscriptionRegistry registry,
        TimeProvider time,
        long defaultAllowedLatencyTicks,
        IConnectorSubscriptionInfo subscriptionInfo,
        ILogger log)
    {
        _cached = cached;
        _key = key;
        _entityIds = entityIds;
        _series = series;
        _constants = constants;
        _bus = bus;
        _registry = registry;
        _time = time;
        _defaultAllowedLatencyTicks = defaultAllowedLatencyTicks;
        _subscriptionInfo = subscriptionInfo;
        _log = log;
        // Retrieval service bound to this cached world; used for last-known-value seeding,
        // constants, and ungated series at each anchor.
        _svc = retrievalFactory.Create(cached.World, cached.FunctionRegistry);

        _entitySet = [.. entityIds];
        _baseGroup = key.IsType
            ? AtlasHubGroupNames.Type(key.Branch, key.Domain, key.Uri)
            : AtlasHubGroupNames.Instance(key.Branch, key.Domain, key.Uri);
        _wmGroup = AtlasHubGroupNames.WithWatermarks(_baseGroup);

        // Compile each series once for the instance lifetime.
        var runtimes = new List<SeriesRuntime>(series.Count);
        foreach (var s in series)
        {
            // A parent without a compound binding gets an empty leaf map, so its leaf snapshots
            // come back null and it never seeds from leaves.
            IReadOnlyDictionary<string, int> leafPathToCompId =
                cached.World.TryGetCompoundPropertyBinding(s.ParentCompId, out var binding) && binding is not null
                    ? binding.LeafPathToCompId
                    : new Dictionary<string, int>();

            // Resolve the axis-leaf compId once at build time so the per-snapshot anchor read is a cached
            // dictionary lookup. -1 when the descriptor has no resolved axis (an axis-capable model declares
            // every leaf's type, so this is a defensive fallback to the workerStart anchor fallback).
            var axisLeafCompId = s.AxisField != null && leafPathToCompId.TryGetValue(s.AxisField, out var axisId)
                ? axisId
                : -1;

            var rt = new SeriesRuntime(s.ParentCompId, s.ParentUri, s.Descriptor, axisLeafCompId, leafPathToCompId);
            runtimes.Add(rt);
            _seriesByComp[s.ParentCompId] = rt;
        }
        _seriesRuntimes = [.. runtimes];

        foreach (var c in constants)
        {
            _constantComps.Add(c.CompId);
        }

        var triggers = new HashSet<int>();
        foreach (var s in series)
        {
            triggers.Add(s.ParentCompId);
        }

        foreach (var c in constants)
        {
            triggers.Add(c.CompId);
        }

        // A compId that is both a series parent and a constant is subscribed once; the event
        // classifier checks series first, so such an event is never treated as a constant trigger.
        _triggerComponentIds = [.. triggers];

        // Single reader (RunAsync) and many writers (one pump per trigger). Continuations stay
        // asynchronous so a pump's write never runs the worker loop inline.
        _merged = Channel.CreateBounded<PropertyChangeEvent>(
            new BoundedChannelOptions(MergedChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            });
    }

    /// <summary>For tests: number of bus subscriptions registered (one per unique trigger compId).</summary>
    internal int BusSubscriptionCount => _subs.Count;

    /// <summary>For tests: number of entities the worker is owning.</summary>
    internal int EntityCount => _entityIds.Length;

    /// <summary>
    /// Completes once the worker has drained and processed every event received so far.
    /// </summary>
    internal async Task WaitForQuiescenceAsync(CancellationToken ct = default)
    {
        // Drops any stale signal left by earlier processing, so the await below waits for a batch
        // that finishes after this call.
        while (_quiescence.Reader.TryRead(out _)) { }
        // Throws ChannelClosedException once StopAsync has completed the quiescence channel.
        await _quiescence.Reader.ReadAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous setup. Seeds each owned entity's state, then subscribes to the bus once per trigger
    /// component and starts the pumps and the main loop.
    /// </summary>
    public void Start()
    {
        // Seeding runs on the caller's thread; entities without a change-time watermark are queued
        // for async resolution on the worker task.
        foreach (var entityId in _entityIds)
        {
            var unresolved = new List<SeriesRuntime>();
            _perEntity[entityId] = SeedState(entityId, markSeededDrained: true, unresolved);
            if (unresolved.Count > 0)
            {
                _pendingResolve.Add((entityId, unresolved));
            }
        }

        // Subscriptions are taken after seeding, so events raised during seeding may be missed;
        // later events still move watermarks forward.
        foreach (var compId in _triggerComponentIds)
        {
            var sub = _bus.Subscribe(compId);
            _subs.Add(sub);
            // Each pump copies one subscription into the merge channel, so a slow trigger cannot
            // stall the others.
            _pumpTasks.Add(Task.Run(() => PumpAsync(sub.Reader, _cts.Token)));
        }

        // The main loop resolves the queued seeds first, then starts draining.
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Cancels, completes the channels, disposes the bus subscriptions, and awaits the main loop and
    /// the pump tasks.
    /// </summary>
    public async Task StopAsync()
    {
        // Cancel first so the pumps and the loop leave their awaits; completing the merge channel
        // also ends a pending WaitToReadAsync with false.
        _cts.Cancel();
        _merged.Writer.TryComplete();
        _quiescence.Writer.TryComplete();

        // Disposing subscriptions before awaiting the pumps ends their source readers, so no pump
        // stays blocked on the bus.
        foreach (var sub in _subs)
        {
            try { await sub.DisposeAsync().ConfigureAwait(false); }
            catch { /* swallow at shutdown */ }
        }

        if (_runTask != null)
        {
            try { await _runTask.ConfigureAwait(false); }
            catch { /* swallow at shutdown */ }
        }

        foreach (var t in _pumpTasks)
        {
            try { await t.ConfigureAwait(false); }
            catch { /* swallow at shutdown */ }
        }
    }

    /// <summary>
    /// One-entity seed matching the constructor's per-entity behaviour. Created per-entity by
    /// <see cref="ProcessEventAsync"/> when a watermark reset re-attaches history.
    /// </summary>
    private async Task<EntityState> SeedStateAsync(int entityId, CancellationToken ct, bool markSeededDrained = true)
    {
        // Unlike Start, this resolves unresolved seeds inline on the worker task before the state
        // is used.
        var unresolved = new List<SeriesRuntime>();
        var state = SeedState(entityId, markSeededDrained, unresolved);
        if (unresolved.Count > 0)
        {
            await ResolveSeedsAsync(entityId, state, unresolved, markSeededDrained, ct).ConfigureAwait(false);
        }

        return state;
    }

    /// <summary>
    /// Builds the per-entity seed from each parent's change-time watermark. Parents with change-times
    /// already drain from the live buffer; parents with none are queued for async LKG resolution.
    /// </summary>
    private EntityState SeedState(int entityId, bool markSeededDrained, List<SeriesRuntime> unresolved)
    {
        var state = new EntityState();
        var (archetype, row) = _cached.World.GetEntity(entityId);

        foreach (var rt in _seriesRuntimes)
        {
            // Series with no active hasStrategy edge, or that resolve to a static node, get no
            // watermark or buffer entry. EmitRowsAsync then resolves them directly at each anchor.
            if (!SeriesGates(entityId, rt.ParentCompId))
            {
                continue;
            }

            // long.MinValue means the bus has seen no watermark for this series yet.
            var wm = _bus.GetDiagnostics(entityId, rt.ParentCompId).LastWatermarkT;
            state.Watermarks[rt.ParentCompId] = wm;
            state.Buffers[rt.ParentCompId] = [];

            // Per-series bound binding (null = the parent resolves to a plain static node, which has no
            // binding and is never gated). Stored once here; the floor consults it from LIVE resolver
            // state, so a connection failing mid-flight pulls liveness down.
            state.GatingBindingPaths[rt.ParentCompId] = ResolveBoundBindingPath(entityId, rt.ParentCompId);

            var current = ReadCurrentLeaves(archetype, row, rt);
            // No watermark: only an ungated series gets a seed. A gated one with no watermark
            // stays empty until live events arrive.
            if (wm == long.MinValue)
            {
                if (state.GatingBindingPaths[rt.ParentCompId] is null)
                {
                    // Current columns holding only the axis leaf do not count as a value, so
                    // resolution falls back to last-known.
                    if (current is not null && HasNonAxisValue(rt, current))
                    {
                        AddCompiledSeed(state, rt, current);
                    }
                    else
                    {
                        unresolved.Add(rt);
                    }
                }
            }
            else if (current is not null)
            {
                // Anchor on the snapshot's axis value, falling back to the watermark; e.g.
                // watermark 500 with no axis leaf buffers the row at 500.
                var anchor = AnchorFromSnapshot(rt, current, defaultAt: wm);
                state.Buffers[rt.ParentCompId].Add(new BufferedEmit(anchor, current));
            }
        }

        FinishSeed(state, markSeededDrained);
        return state;
    }

    private async Task ResolveSeedsAsync(
        int entityId,
        EntityState state,
        List<SeriesRuntime> unresolved,
        bool markSeededDrained,
        CancellationToken ct)
    {
        foreach (var rt in unresolved)
        {
            var snap = await ResolveLeavesAsync(entityId, rt, ct).ConfigureAwait(false);
            if (snap is not null && HasNonAxisValue(rt, snap))
            {
                AddCompiledSeed(state, rt, snap);
            }
        }

        FinishSeed(state, markSeededDrained);
    }

    private static void AddCompiledSeed(EntityState state, SeriesRuntime rt, Dictionary<int, object?> snap)
    {
        // long.MinValue as default means a snapshot without a readable axis value is not buffered
        // at all.
        var anchor = AnchorFromSnapshot(rt, snap, long.MinValue);
        if (anchor == long.MinValue)
        {
            return;
        }

        state.Buffers[rt.ParentCompId].Add(new BufferedEmit(anchor, snap));
        // Records the newest compiled seed anchor; FinishSeed uses it as the drain point when no
        // series has a watermark.
        if (anchor > state.CompiledSeedMax)
        {
            state.CompiledSeedMax = anchor;
        }
    }

    /// <summary>Settles a seed's drain point, emit watermark, and timeline shortcut.</summary>
    private void FinishSeed(EntityState state, bool markSeededDrained)
    {
        var now = _time.GetUtcNow().Ticks;
        var ready = ReadyUpTo(state, now);
        // With no ready point, e.g. only ungated seeds exist, the newest compiled anchor marks
        // what already counts as delivered.
        var compiledAnchor = ready != long.MinValue ? ready : state.CompiledSeedMax;

        if (markSeededDrained && compiledAnchor != long.MinValue)
        {
            // Timeline already delivered the compiled seed rows; advance the drain point past that
            // causal set (buffered rows at or before ready) so floor expiry does not replay it.
            // Liveness still varies per gated series at read time, so a connection failing later can
            // remove a columnist from ready / LKG surfaces at the next tick.
            var drainedAnchor = long.MinValue;
            // Drain point is the greatest buffered anchor at or below compiledAnchor; e.g. anchors
            // 100, 200, 300 with compiledAnchor 250 give 200.
            foreach (var buffer in state.Buffers.Values)
            {
                foreach (var e in buffer)
                {
                    if (e.Anchor <= compiledAnchor && e.Anchor > drainedAnchor)
                    {
                        drainedAnchor = e.Anchor;
                    }
                }
            }

            state.LastDrainedAnchor = drainedAnchor;
        }

        // Both branches give ready; with no watermarks this stays long.MinValue, so the first
        // ready tick can send a heartbeat.
        state.LastEmittedWatermark = ready == long.MinValue ? long.MinValue : ready;
    }

    /// <summary>
    /// A series takes part when its <c>hasStrategy:&lt;E&gt;</c> edge is active and the resolved atlas
    /// node is not a <c>StaticStrategyNode</c>.
    /// </summary>
    private bool SeriesGates(int entityId, int parentCompId)
    {
        var world = _cached.World;
        var parentName = world.Components.GetName(parentCompId);
        var relName = $"urn:atlas:vocab:hasStrategy:{parentName}";
        if (!world.HasRelType(relName))
        {
            return false;
        }

        // Reads the edge active at the wall clock, not the injected TimeProvider.
        var edge = world.TemporalEdges.GetActive(entityId, world.GetRelTypeId(relName), DateTime.UtcNow.Ticks);
        if (edge is not { } e)
        {
            return false;
        }

        var (targetArchetype, _) = world.GetEntity(e.TargetId);
        return targetArchetype.Name != "urn:atlas:vocab:StaticStrategyNode";
    }

    /// <summary>
    /// Resolves the <c>bindingPath</c> for the <c>hasStrategy:&lt;parentUri&gt;</c> target, or null
    /// when the parent does not resolve to a <c>BoundStrategyNode</c> or that node has no path.
    /// </summary>
    private string? ResolveBoundBindingPath(int entityId, int parentCompId)
    {
        var world = _cached.World;
        var parentName = world.Components.GetName(parentCompId);
        var relName = $"urn:atlas:vocab:hasStrategy:{parentName}";
        if (!world.HasRelType(relName))
        {
            return null;
        }

        var edge = world.TemporalEdges.GetActive(entityId, world.GetRelTypeId(relName), DateTime.UtcNow.Ticks);
        if (edge is not { } e)
        {
            return null;
        }

        var (targetArchetype, targetRow) = world.GetEntity(e.TargetId);
        if (targetArchetype.Name != "urn:atlas:vocab:BoundStrategyNode")
        {
            return null;
        }

        if (!world.Components.TryGetId("urn:atlas:vocab:bindingPath", out var bpCompId))
        {
            return null;
        }

        var bpCol = targetArchetype.GetColumnUntyped(bpCompId);
        return bpCol?.GetBoxed(targetRow) as string;
    }

    /// <summary>
    /// Effective allowed-latency floor: the largest per-binding subscription latency across the
    /// entity's series, with the daemon default for series that have none.
    /// </summary>
    private long EffectiveAllowedLatencyTicks(EntityState state)
    {
        // An entity with no gated series, e.g. every series filtered out at seed, falls back to
        // the default.
        if (state.GatingBindingPaths.Count == 0)
        {
            return _defaultAllowedLatencyTicks;
        }

        // Largest latency wins, so the slowest binding sets the floor for the whole entity.
        var maxTicks = long.MinValue;
        foreach (var path in state.GatingBindingPaths.Values)
        {
            // A null path, or a path without an explicit latency, falls to the daemon default.
            var ticks = path is not null
                ? _subscriptionInfo.GetAllowedLatency(path)?.Ticks ?? _defaultAllowedLatencyTicks
                : _defaultAllowedLatencyTicks;
            if (ticks > maxTicks)
            {
                maxTicks = ticks;
            }
        }

        return maxTicks;
    }

    /// <summary>
    /// Resolves the parent's last-known compound and reads each leaf's value from it.
    /// Returns null when the resolve fails, yields no compound value, or yields no leaves.
    /// </summary>
    private async Task<Dictionary<int, object?>?> ResolveLeavesAsync(
        int entityId,
        SeriesRuntime rt,
        CancellationToken ct)
    {
        object? raw;
        try
        {
            // Resolves at the current clock to get the last-known compound.
            raw = await _svc.ResolveAtAsync(entityId, rt.ParentCompId, _time.GetUtcNow().Ticks, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates so shutdown is not logged as a resolve failure.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(
                ex,
                "InstanceProjectionWorker[{Branch}/{Domain} {Scope}={Uri}]: could not resolve {Series} on entityId {EntityId} to seed its last-known value",
                _key.Branch,
                _key.Domain,
                _key.IsType ? "type" : "inst",
                _key.Uri,
                rt.ParentUri,
                entityId);
            return null;
        }

        if (raw is not CompoundValue compound)
        {
            return null;
        }

        var snapshot = new Dictionary<int, object?>(rt.LeafPathToCompId.Count);
        foreach (var (path, leafCompId) in rt.LeafPathToCompId)
        {
            // Dotted leaf paths walk nested compounds; a missing field or a non-compound along the
            // way yields null for that leaf.
            var segs = path.Split('.');
            object? v = compound;
            foreach (var seg in segs)
            {
                if (v is not CompoundValue cv) { v = null; break; }
                v = cv.GetField(seg);
                if (v is null) break;
            }

            snapshot[leafCompId] = v;
        }

        // Null when the series has no leaves, so callers never buffer an empty snapshot.
        return snapshot.Count > 0 ? snapshot : null;
    }

    private Dictionary<int, object?>? ReadCurrentLeaves(Archetype archetype, int row, SeriesRuntime rt)
    {
        var snapshot = new Dictionary<int, object?>(rt.LeafPathToCompId.Count);
        foreach (var leafCompId in rt.LeafPathToCompId.Values)
        {
            var column = archetype.GetColumnUntyped(leafCompId);
            // Leaves without a column in this archetype are left out instead of stored as null.
            if (column is not null)
            {
                snapshot[leafCompId] = column.GetBoxed(row);
            }
        }

        return snapshot.Count > 0 ? snapshot : null;
    }

    /// <summary>
    /// Pumps a single bus subscription reader into the shared merge channel.
    /// </summary>
    private async Task PumpAsync(ChannelReader<PropertyChangeEvent> reader, CancellationToken ct)
    {
        try
        {
            await foreach (var evt in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Depth goes up before the write so the loop cannot decrement to zero and signal
                // quiescence while this event is still in flight.
                Interlocked.Increment(ref _pendingDepth);
                // With DropOldest the write only fails after completion; the increment is then
                // undone because the loop will never process the event.
                if (!_merged.Writer.TryWrite(evt))
                {
                    Interlocked.Decrement(ref _pendingDepth);
                }
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
        catch (ChannelClosedException) { /* worker completed while pumping */ }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Seed resolution runs here after subscriptions are live, so the resolve calls never
            // block Start.
            foreach (var (entityId, unresolved) in _pendingResolve)
            {
                await ResolveSeedsAsync(entityId, _perEntity[entityId], unresolved, markSeededDrained: true, ct)
                    .ConfigureAwait(false);
            }

            _pendingResolve.Clear();

            // The read-ready task is kept across iterations; a floor-deadline wake reuses it
            // instead of leaving an extra waiter each loop.
            var readReady = _merged.Reader.WaitToReadAsync(ct).AsTask();
            var wokeOnEvent = false;

            while (!ct.IsCancellationRequested)
            {
                var now = _time.GetUtcNow().Ticks;

                // Each pass drains every entity, both after events and on floor timeouts.
                foreach (var (entityId, state) in _perEntity)
                {
                    try
                    {
                        await DrainEntityAsync(entityId, state, now, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        _log.LogError(
                            ex,
                            "InstanceProjectionWorker[{Branch}/{Domain} {Scope}={Uri}]: error draining entityId {EntityId}",
                            _key.Branch,
                            _key.Domain,
                            _key.IsType ? "type" : "inst",
                            _key.Uri,
                            entityId);
                    }
                }

                // A wake fed by the merge channel means the events that woke us were just drained.
                // TryWrite is harmless once the channel is completed (the worker is stopping).
                if (wokeOnEvent && Interlocked.Read(in _pendingDepth) == 0)
                {
                    // The single-slot DropOldest channel keeps at most one pending signal, so
                    // repeated quiescence never blocks the loop.
                    _quiescence.Writer.TryWrite(0);
                }

                wokeOnEvent = false;

                var dueTicks = NextDeadline(now);
                if (dueTicks is null)
                {
                    // Nothing is floor-bound; block until an event arrives (or we're stopped).
                    if (!await readReady.ConfigureAwait(false)) { break; }
                }
                else
                {
                    // At least one tick, so a deadline at or before now cannot produce a zero or
                    // negative delay.
                    var delayTicks = Math.Max(1, dueTicks.Value - now);
                    using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // Delay runs on the injected TimeProvider, so tests can advance time by hand.
                    var delay = Task.Delay(TimeSpan.FromTicks(delayTicks), _time, delayCts.Token);
                    var finished = await Task.WhenAny(readReady, delay).ConfigureAwait(false);
                    if (finished != readReady)
                    {
                        continue; // floor deadline → re-scan and drain
                    }

                    // Cancels the losing delay so its timer does not outlive this iteration.
                    delayCts.Cancel();
                    if (!await readReady.ConfigureAwait(false)) { break; }
                }

                // Processes every event queued so far before draining again, which batches a burst
                // into one drain pass.
                while (_merged.Reader.TryRead(out var evt))
                {
                    try
                    {
                        // One failing event is logged and skipped; the finally still decrements
                        // depth so quiescence can be reached.
                        await ProcessEventAsync(evt, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(
                            ex,
                            "InstanceProjectionWorker[{Branch}/{Domain} {Scope}={Uri}]: error processing event on componentId {ComponentId}, entityId {EntityId}",
                            _key.Branch,
                            _key.Domain,
                            _key.IsType ? "type" : "inst",
                            _key.Uri,
                            evt.ComponentId,
                            evt.EntityId);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _pendingDepth);
                    }
                }

                wokeOnEvent = true;
                readReady = _merged.Reader.WaitToReadAsync(ct).AsTask();
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
    }

    /// <summary>Earliest floor-expiry tick across all owned entities, or null when none are pending.</summary>
    private long? NextDeadline(long now)
    {
        long? best = null;
        foreach (var state in _perEntity.Values)
        {
            var deadline = NextFloorDeadline(state, now);
            if (deadline is not null && (best is null || deadline.Value < best.Value))
            {
                best = deadline.Value;
            }
        }

        return best;
    }

    /// <summary>
    /// Floor-expiry tick for one entity, or null when it has no buffered rows past its drain point /
    /// is already ready. The merge loop sleeps until the minimum across entities once events go idle,
    /// so a buffered row whose <see cref="ReadyUpTo"/> quiesces still drains — the grouped analogue of
    /// the per-column worker's event-driven floor backstop.
    /// </summary>
    private long? NextFloorDeadline(EntityState state, long now)
    {
        var minPending = long.MaxValue;
        foreach (var buffer in state.Buffers.Values)
        {
            foreach (var e in buffer)
            {
                if (e.Anchor > state.LastDrainedAnchor && e.Anchor < minPending)
                {
                    minPending = e.Anchor;
                }
            }
        }

        if (minPending == long.MaxValue)
        {
            return null;
        }

        var ready = ReadyUpTo(state, now);
        if (ready != long.MinValue && ready >= minPending)
        {
            // Returning now makes the loop wait one tick, then drain on the next pass.
            return now; // already ready — no sleep needed
        }

        // A dead gated series caps ReadyUpTo at its stale [xmin, tmax], so the floor can never close past
        // it; and a still-pending change will emit nothing, since the snapshot GET is live-only. Either
        // way sleep-until-floor would only re-find the same dead end every read latency floor — wait for an
        // event instead. While anything else is still fresh the floor DOES matter (other series and
        // constants keep advancing, and would be pruned by the held cutoff), so the floor wait stays.
        foreach (var (paramCompId, wm) in state.Watermarks)
        {
            // A dead gated series still behind the oldest pending anchor blocks the floor for
            // good, so only an event can move this entity forward.
            if (wm != long.MinValue && wm < minPending && !IsSeriesAlive(state, paramCompId))
            {
                return null;
            }
        }

        // e.g. oldest pending anchor 1,000 with a 300-tick latency makes the deadline 1,300.
        return minPending + EffectiveAllowedLatencyTicks(state);
    }

    private async Task DrainEntityAsync(int entityId, EntityState state, long now, CancellationToken ct)
    {
        await TryDrainAsync(entityId, state, now, ct).ConfigureAwait(false);

        // Constants do not buffer; a constant change emits one row after the series drain so it
        // cannot sit before rows just sent.
        if (state.PendingConstantTrigger)
        {
            state.PendingConstantTrigger = false;
            // Route the constants-only row at the same point in logical time as any co-occurring
            // series row, or at the current clock when nothing is ready yet.
            var ready = ReadyUpTo(state, now);
            // Using at least the drain point keeps this row from going behind rows already sent.
            var anchor = ready == long.MinValue ? now : Math.Max(ready, state.LastDrainedAnchor);
            await EmitRowsAsync(entityId, state, [anchor], ct).ConfigureAwait(false);
            state.LastEmittedWatermark = Math.Max(state.LastEmittedWatermark, anchor);
        }
    }

    private async Task ProcessEventAsync(PropertyChangeEvent evt, CancellationToken ct)
    {
        // Generation 0 is treated as unstamped and accepted; events stamped with another world
        // generation are dropped.
        if (evt.WorldGeneration != 0 && evt.WorldGeneration != _cached.World.Generation)
        {
            return;
        }

        // The bus subscription is per component and can carry entities this worker does not own.
        if (!_entitySet.Contains(evt.EntityId))
        {
            return;
        }

        // Every owned entity is seeded in Start; this covers an owned id that has no state yet.
        if (!_perEntity.TryGetValue(evt.EntityId, out var state))
        {
            _perEntity[evt.EntityId] = state = await SeedStateAsync(evt.EntityId, ct).ConfigureAwait(false);
        }

        // The Buffers check skips events for series this entity does not gate on, so they are
        // neither buffered nor counted.
        if (_seriesByComp.TryGetValue(evt.ComponentId, out var rt) && state.Buffers.ContainsKey(evt.ComponentId))
        {
            // Watermark-regression detector: a snapshot or watermark advance whose instant sits below the
            // tracked watermark means the buffer no longer reflects the retained rows (the previous
            // generation's buffered emits would sort below the new watermark and be silently pruned).
            // Reseed this entity in place — buffer, watermark, drain anchor — and let the new snapshot
            // replay as the seed.
            if ((evt is PropertyValueChanged { Value: CompoundLeafSnapshot } || evt is PropertyWatermarkAdvanced)
                && evt.Timestamp < state.Watermarks[rt.ParentCompId])
            {
                _log.LogInformation(
                    "InstanceProjectionWorker[{Branch}/{Domain} {Scope}={Uri}]: watermark reset detected on componentId {ComponentId}, entityId {EntityId} (incoming T={IncomingT} below tracked {Tracked}); reseeding entity for snapshot replay.",
                    _key.Branch,
                    _key.Domain,
                    _key.IsType ? "type" : "inst",
                    _key.Uri,
                    evt.ComponentId,
                    evt.EntityId,
                    evt.Timestamp,
                    state.Watermarks[rt.ParentCompId]);

                state = _perEntity[evt.EntityId] = await SeedStateAsync(
                    evt.EntityId,
                    ct,
                    markSeededDrained: false).ConfigureAwait(false);
                // After reseeding, the series may no longer gate, which means the entry is gone
                // and the event no longer applies.
                if (!state.Buffers.ContainsKey(evt.ComponentId))
                {
                    // The reseeded state treats this series as not-gating; the replayed snapshot we were
                    // about to act on would no longer apply (e.g. a since-disconnected source).
                    return;
                }
            }

            // A snapshot buffers a row at its axis anchor and advances the watermark; a watermark-only
            // event just advances the watermark.
            switch (evt)
            {
                case PropertyValueChanged { Value: CompoundLeafSnapshot snapshot }:
                {
                    var anchor = AnchorFromSnapshot(rt, snapshot.LeafValues, defaultAt: evt.Timestamp);
                    state.Buffers[rt.ParentCompId].Add(new BufferedEmit(anchor, snapshot.LeafValues));
                    // Watermarks only move forward here; a drop is handled only by the reset check
                    // above.
                    if (evt.Timestamp > state.Watermarks[rt.ParentCompId])
                    {
                        state.Watermarks[rt.ParentCompId] = evt.Timestamp;
                    }

                    break;
                }

                case PropertyWatermarkAdvanced:
                {
                    if (evt.Timestamp > state.Watermarks[rt.ParentCompId])
                    {
                        state.Watermarks[rt.ParentCompId] = evt.Timestamp;
                    }

                    break;
                }
            }
        }
        else if (_constantComps.Contains(evt.ComponentId))
        {
            // Watermark-only events on constants carry no new value, so they do not trigger a row.
            if (evt is PropertyValueChanged)
            {
                state.PendingConstantTrigger = true;
            }
        }
    }

    private static bool HasHeldAnchors(EntityState state)
    {
        foreach (var buffer in state.Buffers.Values)
        {
            foreach (var e in buffer)
            {
                if (e.Anchor > state.LastDrainedAnchor)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private async Task TryDrainAsync(int entityId, EntityState state, long now, CancellationToken ct)
    {
        // An entity with no gated series never drains from here; only constant triggers emit for
        // it.
        if (state.Watermarks.Count == 0)
        {
            return;
        }

        var ready = ReadyUpTo(state, now);
        if (ready == long.MinValue)
        {
            return;
        }

        // Sorted and unique, so rows go out in ascending anchor order and series sharing an anchor
        // share one row.
        var anchors = new SortedSet<long>();
        foreach (var buffer in state.Buffers.Values)
        {
            foreach (var e in buffer)
            {
                if (e.Anchor > state.LastDrainedAnchor && e.Anchor <= ready)
                {
                    anchors.Add(e.Anchor);
                }
            }
        }

        if (anchors.Count > 0)
        {
            await EmitRowsAsync(entityId, state, [.. anchors], ct).ConfigureAwait(false);
            // Advance the drain point only after dispatch, so a throw during resolution leaves the
            // rows to be retried.
            state.LastDrainedAnchor = anchors.Max;
            PruneBuffers(state);
            state.LastEmittedWatermark = Math.Max(state.LastEmittedWatermark, anchors.Max);
        }
        else if (ready > state.LastEmittedWatermark && !HasHeldAnchors(state))
        {
            DispatchHeartbeat(entityId, ready);
            state.LastEmittedWatermark = ready;
        }
    }

    /// <summary>Resolves rows at each anchor and dispatches. Liveness is read at resolve time.</summary>
    private async Task EmitRowsAsync(int entityId, EntityState state, long[] anchors, CancellationToken ct)
    {
        var rows = new List<PointNormalizer.AlignedRow>(anchors.Length);
        foreach (var anchor in anchors)
        {
            var values = new Dictionary<string, object?>(
                _seriesRuntimes.Length + _constants.Count,
                StringComparer.Ordinal);

            foreach (var rt in _seriesRuntimes)
            {
                if (state.Buffers.TryGetValue(rt.ParentCompId, out var buffer))
                {
                    // Series value is the newest buffered snapshot at or before the anchor; null
                    // if the buffer has none that early.
                    var snap = Lkg(buffer, anchor);
                    values[rt.ParentUri] = snap is null
                        ? null
                        : InstanceProjection.SnapshotToCompoundValue(rt.Descriptor, rt.LeafPathToCompId, snap);
                }
                else
                {
                    // Series without a buffer, those not gated for this entity, resolve directly
                    // at the anchor.
                    values[rt.ParentUri] = await _svc.ResolveAtAsync(entityId, rt.ParentCompId, anchor, ct).ConfigureAwait(false);
                }
            }

            foreach (var constant in _constants)
            {
                values[constant.Uri] = await _svc.ResolveAtAsync(entityId, constant.CompId, anchor, ct).ConfigureAwait(false);
            }

            rows.Add(new PointNormalizer.AlignedRow(anchor, values));
        }

        DispatchRows(entityId, rows);
    }

    private void DispatchRows(int entityId, IReadOnlyList<PointNormalizer.AlignedRow> rows)
    {
        // Type subscriptions group rows by instance URI; instance subscriptions already know
        // theirs.
        var instanceUri = _key.IsType ? RowSetBuilder.ResolveInstanceUri(_cached.World, entityId) : null;
        var entities = new[] { (instanceUri, (IReadOnlyList<PointNormalizer.AlignedRow>)rows) };

        var baseFrame = InstanceProjection.BuildAlignedRowset(
            _series,
            _constants,
            entities,
            typeMode: _key.IsType,
            emitTicks: _time.GetUtcNow().Ticks);

        // The base group receives the same rows with watermarks removed; the sidecar group gets
        // the full frame.
        var baseOnly = baseFrame with { Watermarks = null };

        _registry.Dispatch(_baseGroup, baseOnly);
        _registry.Dispatch(_wmGroup, baseFrame);
    }

    /// <summary>
    /// Empty row at <c>readyUpTo</c> on the watermarks sidecar only — preserves the per-(instance,
    /// subscription) watermark-advance signal when no colliding anchor exists. The empty values
    /// dictionary causes the constructor to record every column as absent for this frame.
    /// </summary>
    private void DispatchHeartbeat(int entityId, long readyUpTo)
    {
        var instanceUri = _key.IsType ? RowSetBuilder.ResolveInstanceUri(_cached.World, entityId) : null;
        var heartbeat = new PointNormalizer.AlignedRow(
            readyUpTo,
            new Dictionary<string, object?>(StringComparer.Ordinal));

        var entities = new[] { (instanceUri, (IReadOnlyList<PointNormalizer.AlignedRow>)new[] { heartbeat }) };

        var frame = InstanceProjection.BuildAlignedRowset(
            _series,
            _constants,
            entities,
            typeMode: _key.IsType,
            emitTicks: _time.GetUtcNow().Ticks);

        // Overwrite Anchors/Watermarks: the constructor would size them off the (empty) row count or
        // the minimum-watermark policy. The heartbeat needs a single anchor at readyUpTo and a single
        // watermark at the same point — both Present bits stay false since values is empty.
        var barebones = frame with
        {
            Anchors = null,
            Watermarks = [ readyUpTo ],
            Present = new bool[frame.Rows.Columns.Length],
        };

        // Sent to the watermarks group only; base-group clients see no empty rows.
        _registry.Dispatch(_wmGroup, barebones);
    }

    /// <summary>
    /// Highest anchor covered by every series that has a watermark. A live series counts up to the later
    /// of its watermark and the allowed-latency floor; a dead gated series (see <see cref="IsSeriesAlive"/>)
    /// holds at its watermark. Returns <see cref="long.MinValue"/> when no series has a watermark yet.
    /// </summary>
    private long ReadyUpTo(EntityState state, long now)
    {
        // e.g. now 10,000 and latency 300 give floor 9,700; a live series with watermark 9,500
        // then counts as 9,700.
        var floor = now - EffectiveAllowedLatencyTicks(state);
        var min = long.MaxValue;
        foreach (var (paramCompId, wm) in state.Watermarks)
        {
            // Series that have no watermark yet do not hold the row back.
            if (wm == long.MinValue)
            {
                continue;
            }

            // A dead gated series cannot be lifted by the floor, so rows past its watermark wait.
            var contribution = IsSeriesAlive(state, paramCompId) ? Math.Max(wm, floor) : wm;
            if (contribution < min)
            {
                min = contribution;
            }
        }

        if (min != long.MaxValue)
        {
            return min;
        }

        return long.MinValue;
    }

    /// <summary>
    /// Read-time liveness for a series: one without a gating binding path is always alive; a gated one
    /// is alive while its connector reports the binding path as live.
    /// </summary>
    private bool IsSeriesAlive(EntityState state, int compId)
    {
        var path = state.GatingBindingPaths.TryGetValue(compId, out var p) ? p : null;
        return path is null || _subscriptionInfo.IsLive(path);
    }

    private static IReadOnlyDictionary<int, object?>? Lkg(List<BufferedEmit> buffer, long anchor)
    {
        IReadOnlyDictionary<int, object?>? result = null;
        var best = long.MinValue;
        foreach (var emit in buffer)
        {
            // >= picks the later entry among equal anchors, so a newer snapshot at the same anchor
            // wins.
            if (emit.Anchor <= anchor && emit.Anchor >= best)
            {
                best = emit.Anchor;
                result = emit.Snapshot;
            }
        }

        return result;
    }

    /// <summary>
    /// Bounds per-entity memory: once rows have drained, keep only the covering LKG round (the newest
    /// snapshot at or before the drain point) and newer emits. Older covering emits are pruned so
    /// retained-cutoff replay always finds a snapshot without waiting for the parent's next change.
    /// </summary>
    private static void PruneBuffers(EntityState state)
    {
        var cutoff = state.LastDrainedAnchor;
        foreach (var buffer in state.Buffers.Values)
        {
            // A single entry is always kept, so a series never loses its only last-known value.
            if (buffer.Count <= 1)
            {
                continue;
            }

            var coveringAnchor = long.MinValue;
            foreach (var emit in buffer)
            {
                if (emit.Anchor <= cutoff && emit.Anchor >= coveringAnchor)
                {
                    coveringAnchor = emit.Anchor;
                }
            }

            var keptCovering = false;
            // Walking backward keeps indices valid during RemoveAt; among equal covering anchors
            // the last one added is kept.
            for (var i = buffer.Count - 1; i >= 0; i--)
            {
                var anchor = buffer[i].Anchor;
                // Emits past the cutoff have not drained and are always kept.
                if (anchor <= cutoff)
                {
                    if (anchor == coveringAnchor && !keptCovering)
                    {
                        keptCovering = true;
                    }
                    else
                    {
                        buffer.RemoveAt(i);
                    }
                }
            }
        }
    }

    /// <summary>
    /// True when the snapshot carries at least one value beyond the axis leaf. A watermark-only
    /// snapshot (null as-of with only the axis struct populated) is not a snapshot for this series.
    /// </summary>
    private static bool HasNonAxisValue(SeriesRuntime rt, IReadOnlyDictionary<int, object?> snapshot)
    {
        foreach (var (leafCompId, value) in snapshot)
        {
            // The axis leaf alone only places the row in time; at least one other non-null leaf is
            // required.
            if (leafCompId != rt.AxisLeafCompId && value is not null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Extracts the row anchor (<c>t_value</c>) from the snapshot via the descriptor's resolved
    /// axis-leaf compId. Falls back to <paramref name="defaultAt"/> when no snapshot value lands on
    /// the axis leaf or it cannot be read as ticks.
    /// </summary>
    private static long AnchorFromSnapshot(SeriesRuntime rt, IReadOnlyDictionary<int, object?> snapshot, long defaultAt)
    {
        // -1 means no resolved axis, so the default anchor is used.
        if (rt.AxisLeafCompId >= 0
            && snapshot.TryGetValue(rt.AxisLeafCompId, out var atValue)
            && RangeRetrievalResult.TryCoerceTicks(atValue, out var ticks))
        {
            return ticks;
        }

        return defaultAt;
    }

    /// <summary>
    /// Per-series compiled unit, materialised once at worker construction. <see cref="AxisLeafCompId"/>
    /// drives anchor extraction; <see cref="Descriptor"/> + <see cref="LeafPathToCompId"/> drive
    /// <c>SnapshotToCompoundValue</c>. None of these change across an instance lifetime, so the cost
    /// is one dictionary construction per series per worker.
    /// </summary>
    private sealed record SeriesRuntime(
        int ParentCompId,
        string ParentUri,
        CompoundTypeDescriptor Descriptor,
        int AxisLeafCompId,
        IReadOnlyDictionary<string, int> LeafPathToCompId);

    /// <summary>
    /// Anchor in ticks on the series axis; Snapshot maps leaf compId to value.
    /// </summary>
    private readonly record struct BufferedEmit(long Anchor, IReadOnlyDictionary<int, object?> Snapshot);

    private sealed class EntityState
    {
        /// <summary>
        /// Per gated series, the highest watermark seen; long.MinValue until the first one arrives.
        /// </summary>
        public readonly Dictionary<int, long> Watermarks = [];
        public readonly Dictionary<int, List<BufferedEmit>> Buffers = [];

        /// <summary>
        /// Bound <c>bindingPath</c> per gated series, resolved once at seed time. A series with no
        /// entry (or a null entry) is never gated and is exempt from connection-liveness: a plain
        /// <c>StaticStrategyNode</c> descriptor snapshot remains the last-known value for a parameter.
        /// </summary>
        public readonly Dictionary<int, string?> GatingBindingPaths = [];

        /// <summary>
        /// These three start at long.MinValue, meaning not set, and only move forward except on
        /// reseed.
        /// </summary>
        public long CompiledSeedMax = long.MinValue;
        public long LastDrainedAnchor = long.MinValue;
        public long LastEmittedWatermark = long.MinValue;
        /// <summary>
        /// Set by a constant value change and cleared by the next drain pass, which emits one
        /// constants row.
        /// </summary>
        public bool PendingConstantTrigger;
    }
}
