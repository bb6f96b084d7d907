/*
 * Maintains one calculated property for every entity that routing links to it, recomputing the
 * value when its input properties change. Start subscribes to each input component on the bus, and
 * pump tasks forward those events into a single bounded channel. One run loop reads that channel
 * and updates per-entity watermarks and queues. Once every tracked input has advanced far enough,
 * it replays queued changes in timestamp order through the strategy resolver. Each result is
 * written into the entity's column, or its compound leaf columns, and then published back onto the
 * bus as a value change plus a watermark. A shared depth counter lets the run loop signal
 * quiescence to WaitForQuiescenceAsync.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.QueryEngine.Reactor;

public sealed class CalculatedPropertyWorker
{
    /// <summary>
    /// Holds at most 10,000 events. When it is full, the oldest queued event is dropped to make
    /// room for a new one.
    /// </summary>
    private const int MergedChannelCapacity = 10_000;

    /// <summary>
    /// Number of consecutive resolution failures on one entity that latches it as faulted, unless
    /// the constructor receives an override.
    /// </summary>
    internal const int ConsecutiveFailureLatchThreshold = 5;
    private readonly int _faultLatchThreshold;

    private readonly World _world;
    private readonly int _calcComponentId;
    private readonly string _calcPropertyUri;
    private readonly IReadOnlyList<int> _inputComponentIds;
    private readonly IPropertyChangeBus _bus;
    private readonly IFunctionRegistry _functionRegistry;
    private readonly ILogger _log;

    private readonly CalculatedStrategyResolver _resolver;
    private readonly IPropertyRetrievalService _retrieval;

    /// <summary>
    /// Relation type id of the calc property's hasStrategy relation, or -1 when the world has no
    /// such relation type; -1 makes ResolveCalcAsync return null for every trigger.
    /// </summary>
    private readonly int _strategyTypeId;
    private readonly int _strategyFunctionUriCompId;

    /// <summary>
    /// Single channel that all pump tasks write into and only RunAsync reads from, so the
    /// per-entity state below is touched by one reader at a time.
    /// </summary>
    private readonly Channel<PropertyChangeEvent> _merged;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<IPropertyChangeSubscription> _inputSubs = new();
    private readonly List<Task> _pumpTasks = new();
    /// <summary>
    /// Lazily created state for each calc entity. It is created on the first routed event and kept
    /// for the worker's lifetime, so its set of tracked inputs is fixed from that moment.
    /// </summary>
    private readonly ConcurrentDictionary<int, EntityCalcState> _perEntity = new();
    /// <summary>
    /// Maps each source (entity, component) to the calc entities it feeds, and each calc entity to
    /// its input keys. It is Empty when the world has no dependency index, and then no event is
    /// routed.
    /// </summary>
    private readonly CalcRouting _routing;
    /// <summary>
    /// Capacity 1 with DropOldest keeps only the newest quiescence epoch, so a waiter never sees a
    /// backlog of old ticks.
    /// </summary>
    private readonly Channel<long> _quiescenceTicks =
        Channel.CreateBounded<long>(new BoundedChannelOptions(capacity: 1)
        {
            FullMode = BoundedChannelFullMode.DropOldest
        });
    /// <summary>
    /// Counts events handed to the merged channel but not yet processed. Pumps increment it,
    /// RunAsync decrements it per processed event, and the channel's drop callback decrements it
    /// per dropped event.
    /// </summary>
    private long _pendingMergedDepth;
    /// <summary>
    /// Increases by one each time RunAsync finds the depth at zero; the value is what gets written
    /// to the tick channel.
    /// </summary>
    private long _quiescenceEpoch;
    private Task? _runTask;

    public CalculatedPropertyWorker(
        World world,
        int calcComponentId,
        IReadOnlyList<int> inputComponentIds,
        IPropertyChangeBus bus,
        IFunctionRegistry functionRegistry,
        ILogger? logger = null,
        int? faultLatchThreshold = null)
    {
        _world = world;
        _calcComponentId = calcComponentId;
        _inputComponentIds = inputComponentIds;
        _bus = bus;
        _functionRegistry = functionRegistry;
        _log = logger ?? NullLogger.Instance;
        _faultLatchThreshold = faultLatchThreshold ?? ConsecutiveFailureLatchThreshold;

        _calcPropertyUri = world.Components.GetName(calcComponentId);

        _strategyTypeId = world.HasRelType("urn:atlas:vocab:hasStrategy:" + _calcPropertyUri)
            ? world.GetRelTypeId("urn:atlas:vocab:hasStrategy:" + _calcPropertyUri)
            : -1;

        _strategyFunctionUriCompId = world.Components.TryGetId("@strategy:functionUri", out var sid) ? sid : -1;

        _routing = world.TryGetPropertyDependencyIndex(out var index) && index != null
            ? index.GetCalcRouting(calcComponentId)
            : CalcRouting.Empty;

        _retrieval = new PropertyRetrievalService(world, null, functionRegistry, bus);
        _resolver = new CalculatedStrategyResolver(world, functionRegistry, _retrieval);

        // The drop callback keeps _pendingMergedDepth in step when DropOldest evicts an
        // unprocessed event; without it the depth would never return to zero after an overflow.
        _merged = Channel.CreateBounded<PropertyChangeEvent>(new BoundedChannelOptions(MergedChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        }, _ => Interlocked.Decrement(ref _pendingMergedDepth));
    }

    public int CalcComponentId => _calcComponentId;

    /// <summary>
    /// Returns after the next quiescence tick produced after this call. Stale ticks are discarded
    /// first, so an earlier idle moment does not count. If no further events arrive, the call waits
    /// until ct is cancelled or StopAsync completes the tick channel, at which point ReadAsync
    /// throws ChannelClosedException.
    /// </summary>
    public async Task WaitForQuiescenceAsync(CancellationToken ct = default)
    {
        while (_quiescenceTicks.Reader.TryRead(out _)) { }
        await _quiescenceTicks.Reader.ReadAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A second call after a successful Start returns at once. One unbounded subscription and one
    /// pump task are created per input component, and then a single run loop is started.
    /// </summary>
    public void Start()
    {
        if (_runTask != null) return;
        foreach (var compId in _inputComponentIds)
        {
            var sub = _bus.Subscribe(compId, entityIdFilter: null, mode: SubscriberMode.Unbounded);
            _inputSubs.Add(sub);
            _pumpTasks.Add(Task.Run(() => PumpAsync(sub.Reader, _cts.Token)));
        }
        _runTask = Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>
    /// Cancels first and completes both writers, so pumps and the run loop end and quiescence
    /// waiters are released. Exceptions from disposal and from the awaited tasks are swallowed, so
    /// stopping does not throw on their account.
    /// </summary>
    public async Task StopAsync()
    {
        _cts.Cancel();
        _merged.Writer.TryComplete();
        _quiescenceTicks.Writer.TryComplete();
        foreach (var sub in _inputSubs)
        {
            try { await sub.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        if (_runTask != null)
        {
            try { await _runTask.ConfigureAwait(false); } catch { }
        }
        foreach (var pt in _pumpTasks)
        {
            try { await pt.ConfigureAwait(false); } catch { }
        }
    }

    /// <summary>
    /// Forwards one subscription's events into the merged channel. It ends quietly when cancelled
    /// or when StopAsync has completed the merged writer.
    /// </summary>
    private async Task PumpAsync(ChannelReader<PropertyChangeEvent> reader, CancellationToken ct)
    {
        try
        {
            await foreach (var evt in reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // The depth counter goes up before the write so RunAsync cannot see zero while
                // this event is in flight. If the write fails the count is undone. A write that
                // drops the oldest queued event still succeeds; the channel's drop callback
                // removes that dropped event from the count.
                Interlocked.Increment(ref _pendingMergedDepth);
                if (!_merged.Writer.TryWrite(evt))
                {
                    Interlocked.Decrement(ref _pendingMergedDepth);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ChannelClosedException) { }
    }

    /// <summary>
    /// Drains everything currently readable before checking depth, so a tick marks the point where
    /// the whole backlog has been processed. The decrement sits in finally, so an event that throws
    /// is still removed from the count.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (await _merged.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
            {
                while (_merged.Reader.TryRead(out var evt))
                {
                    try
                    {
                        await ProcessEventAsync(evt, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _pendingMergedDepth);
                    }
                }
                // A pump may have incremented the depth for an event not yet readable; in that
                // case no tick is written and the next batch decides.
                if (Interlocked.Read(ref _pendingMergedDepth) == 0)
                {
                    Interlocked.Increment(ref _quiescenceEpoch);
                    _quiescenceTicks.Writer.TryWrite(_quiescenceEpoch);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ProcessEventAsync(PropertyChangeEvent evt, CancellationToken ct)
    {
        // A generation of 0 is accepted as unstamped; any other generation must match the world's
        // current one, otherwise the event is discarded as coming from an earlier world state.
        if (evt.WorldGeneration != 0 && evt.WorldGeneration != _world.Generation) return;

        var sourceKey = (evt.EntityId, evt.ComponentId);
        if (!_routing.SourceToCalcEntities.TryGetValue(sourceKey, out var calcEntities)) return;

        foreach (var calcEntity in calcEntities)
        {
            var state = _perEntity.GetOrAdd(calcEntity, CreateEntityState);
            if (state.Faulted) continue;

            // A value change is queued and also advances that input's watermark. Keys missing from
            // the dictionaries are constant inputs and are ignored here.
            if (evt is PropertyValueChanged vc)
            {
                if (state.PendingValues.TryGetValue(sourceKey, out var q))
                    q.Enqueue(vc);
                if (state.InputWatermarks.TryGetValue(sourceKey, out var cur))
                    state.InputWatermarks[sourceKey] = Math.Max(cur, vc.Timestamp);
            }
            else if (evt is PropertyWatermarkAdvanced wm)
            {
                if (state.InputWatermarks.TryGetValue(sourceKey, out var cur))
                    state.InputWatermarks[sourceKey] = Math.Max(cur, wm.Timestamp);
            }
            else
            {
                // Event types other than value changes and watermarks do not trigger a drain.
                continue;
            }

            await TryDrainAsync(calcEntity, state, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Constant inputs get neither a watermark nor a queue, so they never hold back or trigger a
    /// recompute. Every other input starts at long.MinValue, which blocks draining until that input
    /// has reported at least once.
    /// </summary>
    private EntityCalcState CreateEntityState(int calcEntity)
    {
        var inputs = _routing.CalcEntityInputs.TryGetValue(calcEntity, out var inputSet)
            ? inputSet
            : Array.Empty<(int, int)>();

        var watermarks = new Dictionary<(int, int), long>(inputs.Count);
        var pending = new Dictionary<(int, int), Queue<PropertyValueChanged>>(inputs.Count);

        foreach (var input in inputs)
        {
            var (entityId, componentId) = input;
            if (IsConstantInput(entityId, componentId)) continue;
            watermarks[input] = long.MinValue;
            pending[input] = new Queue<PropertyValueChanged>();
        }

        return new EntityCalcState(watermarks, pending);
    }

    /// <summary>
    /// An input counts as constant when its own hasStrategy edge, active at the current wall-clock
    /// time, points to a static or null strategy node. This is checked once, when the entity state
    /// is created.
    /// </summary>
    private bool IsConstantInput(int sourceEntityId, int inputComponentId)
    {
        var uri = _world.Components.GetName(inputComponentId);
        var relTypeUri = "urn:atlas:vocab:hasStrategy:" + uri;
        if (!_world.HasRelType(relTypeUri)) return false;

        var edge = _world.TemporalEdges.GetActive(
            sourceEntityId, _world.GetRelTypeId(relTypeUri), DateTime.UtcNow.Ticks);
        if (edge == null) return false;

        var targetArchetype = _world.GetEntity(edge.Value.TargetId).Archetype;
        var typeId = targetArchetype.Name;
        return typeId == "urn:atlas:vocab:StaticStrategyNode"
            || typeId == "urn:atlas:vocab:NullStrategyNode";
    }

    /// <summary>
    /// Replays queued changes strictly in timestamp order, and only up to the lowest watermark
    /// across inputs, so no input can later deliver an earlier change. Example: watermarks A=10 and
    /// B=7 give readyUpTo 7; with A queued at 5 and 9 and B at 7, it emits A@5, then B@7, then
    /// stops because A@9 is beyond 7. An entity with no tracked inputs returns at once and is never
    /// recomputed here.
    /// </summary>
    private async Task TryDrainAsync(int calcEntity, EntityCalcState state, CancellationToken ct)
    {
        if (state.InputWatermarks.Count == 0) return;

        long readyUpTo = long.MaxValue;
        foreach (var wm in state.InputWatermarks.Values)
            if (wm < readyUpTo) readyUpTo = wm;

        // At least one input has not yet seen any event.
        if (readyUpTo == long.MinValue) return;

        while (!state.Faulted)
        {
            (int entityId, int componentId) bestKey = default;
            bool hasBest = false;
            long bestTs = long.MaxValue;

            // Keys are visited in a fixed component-then-entity order and only a strictly smaller
            // timestamp replaces the best, so equal timestamps resolve to the lowest component id,
            // then the lowest entity id.
            foreach (var key in state.PendingValues.Keys.OrderBy(k => k.componentId).ThenBy(k => k.entityId))
            {
                var q = state.PendingValues[key];
                if (q.Count == 0) continue;
                var head = q.Peek();
                if (head.Timestamp > readyUpTo) continue;
                if (head.Timestamp < bestTs)
                {
                    bestTs = head.Timestamp;
                    bestKey = key;
                    hasBest = true;
                }
            }

            if (!hasBest) break;

            var trigger = state.PendingValues[bestKey].Dequeue();
            await EmitOnceAsync(calcEntity, state, trigger, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// On failure the cell keeps its previous value and nothing is published. With the default
    /// threshold of 5, failures 1 to 4 log a warning, and the fifth sets Faulted, after which
    /// ProcessEventAsync skips the entity. A success resets the count, and the publish uses the
    /// trigger's timestamp.
    /// </summary>
    private async Task EmitOnceAsync(int entityId, EntityCalcState state, PropertyValueChanged trigger, CancellationToken ct)
    {
        object? newValue;
        try
        {
            newValue = await ResolveCalcAsync(entityId, trigger, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            (_bus as Selravo.Atlas.QueryEngine.Subscriptions.PropertyChangeBus)
                ?.IncrementWorkerExceptionCount(entityId, _calcComponentId);
            state.ConsecutiveFailures++;

            if (state.ConsecutiveFailures < _faultLatchThreshold)
            {
                _log.LogWarning(ex,
                    "CalculatedPropertyWorker (calcComp={CalcComp} property='{Property}', entity={Entity}) recompute failed ({ConsecutiveFailures}/{Threshold} consecutive) — emit skipped, calc cell keeps its last-known-good value; the worker will retry on the next trigger.",
                    _calcComponentId, _calcPropertyUri, entityId,
                    state.ConsecutiveFailures, _faultLatchThreshold);
                return;
            }

            _log.LogError(ex,
                "CalculatedPropertyWorker (calcComp={CalcComp} property='{Property}', entity={Entity}) faulted after {ConsecutiveFailures} consecutive failures — calc cell will stop updating; downstream watermarks frozen.",
                _calcComponentId, _calcPropertyUri, entityId, state.ConsecutiveFailures);
            state.Faulted = true;
            return;
        }

        state.ConsecutiveFailures = 0;
        WriteCalcCell(entityId, newValue);
        PublishCalcEmit(entityId, trigger.Timestamp, newValue);
    }

    /// <summary>
    /// Yields null without calling the resolver when there is no strategy relation type, no edge
    /// active at the trigger's timestamp, or the target is not a CalculatedStrategyNode. A fresh
    /// visited set is created for each trigger.
    /// </summary>
    private ValueTask<object?> ResolveCalcAsync(int calcEntity, PropertyValueChanged trigger, CancellationToken ct)
    {
        var eventTimestamp = trigger.Timestamp;
        if (_strategyTypeId < 0) return new ValueTask<object?>((object?)null);

        var edge = _world.TemporalEdges.GetActive(calcEntity, _strategyTypeId, eventTimestamp);
        if (edge == null) return new ValueTask<object?>((object?)null);

        var (strategyArchetype, strategyRow) = _world.GetEntity(edge.Value.TargetId);
        if (strategyArchetype.Name != "urn:atlas:vocab:CalculatedStrategyNode")
            return new ValueTask<object?>((object?)null);

        var visited = new HashSet<(int, int)>();
        return _resolver.ResolveAsync(
            calcEntity, strategyArchetype, strategyRow, eventTimestamp,
            visited, ct, executionContext: null,
            triggerComponentId: trigger.ComponentId,
            triggerValue: trigger.Value,
            triggerSourceEntityId: trigger.EntityId);
    }

    /// <summary>
    /// Entities outside the world's range are ignored. A compound binding routes the value to its
    /// leaf columns; otherwise the value is coerced by the property's range URI, falling back to
    /// the raw value when coercion yields null.
    /// </summary>
    private void WriteCalcCell(int entityId, object? value)
    {
        if (entityId < 0 || entityId >= _world.EntityCount) return;
        var (archetype, row) = _world.GetEntity(entityId);

        if (_world.TryGetCompoundPropertyBinding(archetype, _calcComponentId, out var binding) && binding != null)
        {
            WriteCompoundLeaves(archetype, row, binding, value);
            return;
        }

        var typedCol = archetype.GetColumnUntyped(_calcComponentId);
        if (typedCol == null) return;

        var rangeUri = _world.TryGetScalarPropertyRange(archetype, _calcComponentId);
        var coerced = Shared.Model.XsdCoercion.ToColumn(value, rangeUri) ?? value;
        if (coerced == null)
        {
            typedCol.SetNull(row);
            return;
        }

        SetTypedCell(archetype, row, _calcComponentId, coerced);
    }

    /// <summary>
    /// The column's generic type argument selects the conversion. If Convert throws, for example on
    /// a non-numeric string going to a double column, the value is stored boxed instead. A column
    /// with no generic argument also takes the boxed path.
    /// </summary>
    private static void SetTypedCell(Archetype archetype, int row, int compId, object value)
    {
        var colType = archetype.GetColumnUntyped(compId)?.GetType().GenericTypeArguments.FirstOrDefault();
        try
        {
            if (colType == typeof(double)) archetype.Set<double>(row, compId, Convert.ToDouble(value));
            else if (colType == typeof(float)) archetype.Set<float>(row, compId, Convert.ToSingle(value));
            else if (colType == typeof(int)) archetype.Set<int>(row, compId, Convert.ToInt32(value));
            else if (colType == typeof(long)) archetype.Set<long>(row, compId, Convert.ToInt64(value));
            else if (colType == typeof(bool)) archetype.Set<bool>(row, compId, Convert.ToBoolean(value));
            else if (colType == typeof(string)) archetype.Set<string>(row, compId, value?.ToString() ?? "");
            else archetype.GetColumnUntyped(compId)?.SetBoxed(row, value);
        }
        catch (Exception)
        {
            archetype.GetColumnUntyped(compId)?.SetBoxed(row, value);
        }
    }

    /// <summary>
    /// Each leaf is resolved by its dotted path and coerced with that leaf's own type URI. Leaves
    /// without a column are skipped, and a missing leaf value clears the cell.
    /// </summary>
    private void WriteCompoundLeaves(Archetype archetype, int row, CompoundPropertyBinding binding, object? value)
    {
        foreach (var (path, leafCompId) in binding.LeafPathToCompId)
        {
            var col = archetype.GetColumnUntyped(leafCompId);
            if (col == null) continue;

            var leafValue = ExtractLeafValue(binding.Descriptor, value, path);
            if (leafValue == null)
            {
                col.SetNull(row);
                continue;
            }

            var leafUri = LookupLeafTypeUri(binding.Descriptor, path);
            var coerced = Shared.Model.XsdCoercion.ToColumn(leafValue, leafUri) ?? leafValue;
            SetTypedCell(archetype, row, leafCompId, coerced);
        }
    }

    /// <summary>
    /// Walks a dotted path one segment at a time, switching to the nested descriptor between
    /// segments. For "vendor.name" it reads vendor from the value, moves to the vendor field's
    /// nested compound, then reads name. Any missing field or descriptor yields null.
    /// </summary>
    private static object? ExtractLeafValue(CompoundTypeDescriptor descriptor, object? value, string path)
    {
        if (value == null) return null;

        var segments = path.Split('.');
        var current = value;
        var descCursor = descriptor;
        for (var i = 0; i < segments.Length; i++)
        {
            var name = segments[i];
            current = ExtractField(descCursor, current, name);
            if (current == null) return null;

            if (i < segments.Length - 1)
            {
                var fd = descCursor.Fields.FirstOrDefault(f =>
                    string.Equals(f.Name, name, StringComparison.Ordinal));
                var nested = fd?.NestedCompound;
                if (nested == null) return null;
                descCursor = nested;
            }
        }
        return current;
    }

    /// <summary>
    /// A string-keyed dictionary that lacks the field returns null at once without consulting the
    /// descriptor's getters. A non-generic dictionary without the key falls through to them.
    /// </summary>
    private static object? ExtractField(CompoundTypeDescriptor descriptor, object? source, string fieldName)
    {
        if (source == null) return null;

        switch (source)
        {
            case CompoundValue cv:
                return cv.GetField(fieldName);
            case IDictionary<string, object?> stringDict:
                return stringDict.TryGetValue(fieldName, out var dictVal) ? dictVal : null;
            case System.Collections.IDictionary objectDict when objectDict.Contains(fieldName):
                return objectDict[fieldName];
        }

        var getters = descriptor.FieldGetters;
        if (getters != null && getters.TryGetValue(fieldName, out var getter))
            return getter(source);

        return null;
    }

    /// <summary>
    /// Uses the same descriptor walk as ExtractLeafValue but returns the leaf field's TypeUri, or
    /// null when any segment is not found.
    /// </summary>
    private static string? LookupLeafTypeUri(CompoundTypeDescriptor descriptor, string path)
    {
        var segments = path.Split('.');
        var descCursor = descriptor;
        for (var i = 0; i < segments.Length - 1; i++)
        {
            var fd = descCursor.Fields.FirstOrDefault(f =>
                string.Equals(f.Name, segments[i], StringComparison.Ordinal));
            var nested = fd?.NestedCompound;
            if (nested == null) return null;
            descCursor = nested;
        }
        var leafField = descCursor.Fields.FirstOrDefault(f =>
            string.Equals(f.Name, segments[^1], StringComparison.Ordinal));
        return leafField?.TypeUri;
    }

    /// <summary>
    /// The generation is read once, so every event from one emit carries the same stamp. For
    /// compound properties each leaf gets a value and a watermark event first, then the calc
    /// component itself gets a snapshot keyed by leaf component id, followed by its watermark.
    /// </summary>
    private void PublishCalcEmit(int entityId, long timestamp, object? value)
    {
        var currentGen = _world.Generation;
        if (entityId >= 0 && entityId < _world.EntityCount
            && _world.TryGetCompoundPropertyBinding(_world.GetEntityArchetype(entityId), _calcComponentId, out var binding)
            && binding != null)
        {
            var snapshot = new Dictionary<int, object?>(binding.LeafPathToCompId.Count);
            foreach (var (path, leafCompId) in binding.LeafPathToCompId)
            {
                var leafValue = ExtractLeafValue(binding.Descriptor, value, path);
                var typedLeaf = Shared.Model.XsdCoercion.ToColumn(leafValue, LookupLeafTypeUri(binding.Descriptor, path))
                    ?? leafValue;
                _bus.Publish(new PropertyValueChanged(entityId, leafCompId, timestamp, typedLeaf!)
                {
                    WorldGeneration = currentGen
                });
                _bus.Publish(new PropertyWatermarkAdvanced(entityId, leafCompId, timestamp)
                {
                    WorldGeneration = currentGen
                });
                // Collect typed leaf value for the synthetic compound snapshot.
                // `path` is a sub-path like "amount" or "vendor.name".
                snapshot[leafCompId] = typedLeaf;
            }
            _bus.Publish(new PropertyValueChanged(entityId, _calcComponentId, timestamp,
                new CompoundLeafSnapshot(snapshot))
            {
                WorldGeneration = currentGen
            });
            _bus.Publish(new PropertyWatermarkAdvanced(entityId, _calcComponentId, timestamp)
            {
                WorldGeneration = currentGen
            });
            return;
        }

        _bus.Publish(new PropertyValueChanged(entityId, _calcComponentId, timestamp, value!)
        {
            WorldGeneration = currentGen
        });
        _bus.Publish(new PropertyWatermarkAdvanced(entityId, _calcComponentId, timestamp)
        {
            WorldGeneration = currentGen
        });
    }

    /// <summary>
    /// Per calc entity, it holds the highest timestamp seen per tracked input, the queued value
    /// changes not yet replayed, and the failure latch. It is only touched from the run loop.
    /// </summary>
    private sealed class EntityCalcState
    {
        public readonly Dictionary<(int entityId, int componentId), long> InputWatermarks;
        public readonly Dictionary<(int entityId, int componentId), Queue<PropertyValueChanged>> PendingValues;
        public bool Faulted;
        public int ConsecutiveFailures;

        public EntityCalcState(
            Dictionary<(int, int), long> inputWatermarks,
            Dictionary<(int, int), Queue<PropertyValueChanged>> pendingValues)
        {
            InputWatermarks = inputWatermarks;
            PendingValues = pendingValues;
        }
    }
}
