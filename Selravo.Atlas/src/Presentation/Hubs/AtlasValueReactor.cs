using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;
using Selravo.Core.Metrics;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Bridges the atlas-internal <see cref="IPropertyChangeBus"/> to the
/// SignalR value-stream groups. A reverse index maps each
/// (componentId, entityId) pair of every cached world to the instance,
/// property and type it belongs to; one bus subscription per indexed
/// component id feeds a forwarding loop that dispatches each value change
/// or watermark advance onto the matching property, compound, composite
/// and instance/type delta groups. The index is rebuilt per
/// (branch, domain) whenever a world is stored in the cache.
/// </summary>
internal sealed class AtlasValueReactor : BackgroundService
{
    private readonly IPropertyChangeBus _bus;
    private readonly IWorldCache _worldCache;
    private readonly IWorldCacheEvents _worldCacheEvents;
    private readonly IValueSubscriptionRegistry _registry;
    private readonly ILogger<AtlasValueReactor> _log;
    private CancellationToken _executionCt;
    private bool _started;

    /// <summary>
    /// Reverse index: (componentId, entityId) → (branch, domain,
    /// instanceUri, propertyUri, typeUri) target. Built once at
    /// host startup by scanning every cached world's archetype
    /// Columns; rebuilt per (branch, domain) on
    /// <see cref="IWorldCacheEvents.WorldStored"/>.
    /// </summary>
    private readonly ConcurrentDictionary<(int componentId, int entityId), WorldScopedTarget> _reverseIndex = new();
    private readonly ConcurrentDictionary<(int componentId, int entityId), CompoundScopedTarget> _compoundReverseIndex = new();

    /// <summary>
    /// Member-component-id → composite target lookup, keyed on
    /// (memberComponentId, entityId), so a bus event for any member of a
    /// composite sourced per field triggers the composite groups.
    ///
    /// Orthogonal to <see cref="_reverseIndex"/>: a member column's
    /// component id may map to both a leaf target and a composite target
    /// here. The forwarding loop checks each index and dispatches
    /// independently; no dedupe.
    /// </summary>
    private readonly ConcurrentDictionary<(int memberComponentId, int entityId), CompositeScopedTarget> _compositeMemberTrigger = new();

    // Live bus subscriptions, one per indexed component id. Each feeds
    // its own forwarding loop that hands events to ProcessEvent.
    private readonly Dictionary<int, IPropertyChangeSubscription> _busSubs = new();
    private readonly object _stateLock = new();

    public AtlasValueReactor(
        IPropertyChangeBus bus,
        IWorldCache worldCache,
        IWorldCacheEvents worldCacheEvents,
        IValueSubscriptionRegistry registry,
        ILogger<AtlasValueReactor> log)
    {
        _bus = bus;
        _worldCache = worldCache;
        _worldCacheEvents = worldCacheEvents;
        _registry = registry;
        _log = log;
        // Per-world rebuild trigger: when a new world is cached, rebuild
        // the reverse index from its archetype Columns.
        _worldCacheEvents.WorldStored += HandleWorldStored;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // The lock keeps a WorldStored event from running a rebuild or subscribe at the same time
        // as the initial build. Because _started is set inside the same lock, any later event
        // always sees the index and the token in place.
        lock (_stateLock)
        {
            _executionCt = ct;
            _started = true;
            BuildReverseIndex();
            SubscribeBusForNewComponents(ct);
        }

        // Park here until shutdown. The bus subscriptions dispatch
        // from their own forwarding loops.
        var tcs = new TaskCompletionSource();
        // The token registration completes the wait on shutdown. The using statement removes the
        // registration when the method exits.
        using var killSwitch = ct.Register(() => tcs.TrySetResult());
        await tcs.Task;

        // These subscriptions are disposed outside _stateLock, and the map is not cleared
        // afterwards.
        foreach (var sub in _busSubs.Values)
        {
            try { await sub.DisposeAsync(); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "AtlasValueReactor failed to dispose a bus subscription during shutdown");
            }
        }
    }

    public override void Dispose()
    {
        _worldCacheEvents.WorldStored -= HandleWorldStored;
        base.Dispose();
    }

    /// <summary>
    /// This handler is raised from whichever thread stores the world. It runs under the same lock
    /// as startup, and errors are logged instead of being rethrown to the publisher.
    /// </summary>
    private void HandleWorldStored(WorldStored evt)
    {
        lock (_stateLock)
        {
            // Worlds stored before startup are not lost, because BuildReverseIndex lists the whole
            // cache once _started is set.
            if (!_started) return; // ExecuteAsync hasn't built the initial index yet
            try
            {
                RebuildReverseIndexFor(evt.Cached);
                // The subscriptions use the token captured in ExecuteAsync, so loops opened later
                // still stop at host shutdown.
                SubscribeBusForNewComponents(_executionCt);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "AtlasValueReactor failed to re-index after WorldStored for {Branch}/{Domain}",
                    evt.Cached.Branch, evt.Cached.Domain);
            }
        }
    }

    /// <summary>
    /// Test seam: synchronously build the reverse index + subscribe to the
    /// bus, mirroring what <see cref="ExecuteAsync"/> does on host start.
    /// Lets tests exercise the bus forwarding loop without hosting an
    /// <see cref="IHostedService"/>; pair with <see cref="StopForTestsAsync"/>.
    /// </summary>
    internal void StartForTests(CancellationToken ct)
    {
        lock (_stateLock)
        {
            _executionCt = ct;
            _started = true;
            BuildReverseIndex();
            SubscribeBusForNewComponents(ct);
        }
    }

    /// <summary>Test seam: tear down bus subscriptions and clear the index.</summary>
    internal async Task StopForTestsAsync()
    {
        // Unhooking first stops a concurrent WorldStored from adding new subscriptions while the
        // teardown runs.
        _worldCacheEvents.WorldStored -= HandleWorldStored;
        foreach (var sub in _busSubs.Values)
        {
            try { await sub.DisposeAsync(); }
            catch { /* swallow — test-only tear-down */ }
        }
        _busSubs.Clear();
        _reverseIndex.Clear();
        _compoundReverseIndex.Clear();
        _compositeMemberTrigger.Clear();
    }

    /// <summary>Test seam: number of (component, entity) pairs indexed across all cached worlds.</summary>
    internal int ReverseIndexCount => _reverseIndex.Count;

    /// <summary>Test seam: number of compound-leaf (component, entity) pairs indexed.</summary>
    internal int CompoundReverseIndexCount => _compoundReverseIndex.Count;

    /// <summary>Test seam: number of composite-member-fanout (memberComponentId, entity) pairs indexed.</summary>
    internal int CompositeMemberTriggerCount => _compositeMemberTrigger.Count;

    /// <summary>Test seam: number of bus subscriptions currently live.</summary>
    internal int BusSubscriptionCount => _busSubs.Count;

    /// <summary>
    /// Walks every cached world and indexes its archetype columns
    /// (componentId → world/entity coords).
    /// </summary>
    private void BuildReverseIndex()
    {
        var worldList = _worldCache.List();
        // Get can return null for a world that was listed but evicted in the meantime; that world
        // is skipped. The count that gets logged still includes it.
        foreach (var (branch, domain, _) in worldList)
        {
            var cached = _worldCache.Get(branch, domain);
            if (cached is null) continue;
            RebuildReverseIndexFor(cached);
        }
        _log.LogInformation(
            "AtlasValueReactor reverse index now {Count} targets + {Compound} compound targets across {WorldCount} worlds",
            _reverseIndex.Count, _compoundReverseIndex.Count, worldList.Count);
    }

    private void RebuildReverseIndexFor(CachedWorld cached)
    {
        var branch = cached.Branch;
        var domain = cached.Domain;
        var world = cached.World;
        // The generation is captured once for every target built in this pass. This lets
        // GenerationMatches drop events from the world this one replaced.
        var generation = world.Generation;

        // Remove this (branch, domain)'s prior entries.
        var toRemove = _reverseIndex.Where(kvp =>
            kvp.Value.Branch == branch && kvp.Value.Domain == domain).Select(kvp => kvp.Key).ToArray();
        foreach (var key in toRemove) _reverseIndex.TryRemove(key, out _);
        var compoundToRemove = _compoundReverseIndex.Where(kvp =>
            kvp.Value.Branch == branch && kvp.Value.Domain == domain).Select(kvp => kvp.Key).ToArray();
        foreach (var key in compoundToRemove) _compoundReverseIndex.TryRemove(key, out _);
        var compositeMemberToRemove = _compositeMemberTrigger.Where(kvp =>
            kvp.Value.Branch == branch && kvp.Value.Domain == domain).Select(kvp => kvp.Key).ToArray();
        foreach (var key in compositeMemberToRemove) _compositeMemberTrigger.TryRemove(key, out _);

        // Per entity:
        //  1. For each composite binding sourced per field, index every
        //     member component id to a composite target.
        //  2. Index every non-"@" column as a leaf target, flagged as a
        //     compound leaf and/or composite member.
        //  3. Index every compound-typed property as a compound target,
        //     carrying a snapshot of its leaf component ids.
        foreach (var kvp in world.UriToEntityIndex)
        {
            var (instanceUri, entityId) = (kvp.Key, kvp.Value);
            var (archetype, _) = world.GetEntity(entityId);
            var typeUri = archetype.Name;

            // These two sets are scoped to one entity. The leaf and compound passes below read
            // them to set the composite flags, so the composite pass has to run first.
            var compositeMemberComponentIds = new HashSet<int>();
            var compositeRootComponentIds = new HashSet<int>();
            foreach (var anyComponentIdInArch in archetype.ComponentIds)
            {
                if (!world.TryGetCompositeEntityBinding(anyComponentIdInArch, out var isp) || isp is null) continue;
                if (!CompositeSourcing.IsSourcedPerField(world, entityId, anyComponentIdInArch)) continue;
                compositeRootComponentIds.Add(anyComponentIdInArch);
                var memberUri = world.Components.GetName(anyComponentIdInArch);
                // Names starting with "@" are skipped in all three passes. Note that this
                // composite root is still recorded in compositeRootComponentIds above, so a
                // compound root with an "@" name is still flagged as a composite member.
                if (memberUri.StartsWith("@", StringComparison.Ordinal)) continue;
                var target = new CompositeScopedTarget(
                    branch, domain, generation,
                    entityId, anyComponentIdInArch,
                    instanceUri, memberUri, typeUri,
                    RowSetBuilder.FlattenCompositeLeaves(world, isp));
                // Every member id points at the same target object. A change to any one member
                // rebuilds the whole composite row from LeafComponentIds.
                foreach (var memberComponentId in isp.MemberToComponentId.Values)
                {
                    compositeMemberComponentIds.Add(memberComponentId);
                    _compositeMemberTrigger[(memberComponentId, entityId)] = target;
                }
            }

            foreach (var (componentId, _) in archetype.Columns)
            {
                var propertyName = world.Components.GetName(componentId);
                if (propertyName.StartsWith("@", StringComparison.Ordinal)) continue;
                var isLeaf = world.TryGetCompoundLeafBinding(archetype, componentId, out _, out _);
                var isComposeMember = compositeMemberComponentIds.Contains(componentId);
                _reverseIndex[(componentId, entityId)] = new WorldScopedTarget(
                    branch, domain, generation,
                    entityId, componentId,
                    instanceUri, propertyName, typeUri, isLeaf,
                    isComposeMember);
            }

            foreach (var componentId in archetype.ComponentIds)
            {
                if (!world.IsCompoundPropertyUri(componentId)) continue;
                if (!world.TryGetCompoundPropertyBinding(archetype, componentId, out var binding) || binding is null) continue;
                var compoundPropertyUri = world.Components.GetName(componentId);
                if (compoundPropertyUri.StartsWith("@", StringComparison.Ordinal)) continue;
                // A compound counts as a composite member if it is either a member or a root. In
                // both cases the composite dispatch covers the instance/type delta groups.
                bool isCompositeMember = compositeMemberComponentIds.Contains(componentId)
                    || compositeRootComponentIds.Contains(componentId);
                _compoundReverseIndex[(componentId, entityId)] = new CompoundScopedTarget(
                    branch, domain, generation,
                    entityId, componentId,
                    instanceUri, compoundPropertyUri, typeUri,
                    binding.LeafPathToCompId.Values.ToArray(),
                    isCompositeMember);
            }
        }
    }

    /// <summary>
    /// Opens a property-change bus subscription for every component id in
    /// the three indexes that has none yet, leaving already-live
    /// subscriptions untouched.
    ///
    /// Subscriptions are never torn down here: events are resolved by
    /// <see cref="ProcessEvent"/> via the live index, so a subscription
    /// against a now-removed index entry is a no-op.
    /// </summary>
    private void SubscribeBusForNewComponents(CancellationToken ct)
    {
        var componentIds = new HashSet<int>();
        foreach (var kvp in _reverseIndex)
        {
            componentIds.Add(kvp.Key.componentId);
        }
        foreach (var kvp in _compoundReverseIndex)
        {
            componentIds.Add(kvp.Key.componentId);
        }
        // Composite-member component ids must also receive bus
        // subscriptions so per-member composite targets see their events.
        foreach (var kvp in _compositeMemberTrigger)
        {
            componentIds.Add(kvp.Key.memberComponentId);
        }

        var newlyAdded = 0;
        foreach (var componentId in componentIds)
        {
            // A component id that is already subscribed is skipped, so repeated rebuilds never
            // open duplicate subscriptions. The count of subscriptions only grows.
            if (_busSubs.ContainsKey(componentId)) continue;

            var sub = _bus.Subscribe(componentId);
            _busSubs[componentId] = sub;
            // Each subscription runs its own forwarding loop, which ends
            // when the subscription's reader completes or ct is cancelled.
            _ = ForwardEventsAsync(componentId, sub, ct);
            newlyAdded++;
        }

        if (newlyAdded > 0)
        {
            _log.LogInformation(
                "AtlasValueReactor opened {New} new bus subscription(s); total {Total}",
                newlyAdded, _busSubs.Count);
        }
    }

    /// <summary>
    /// Per-subscription forwarding loop. Logs exceptions rather than
    /// letting them kill the host.
    /// </summary>
    private async Task ForwardEventsAsync(int componentId, IPropertyChangeSubscription sub, CancellationToken ct)
    {
        try
        {
            await foreach (var evt in sub.Reader.ReadAllAsync(ct))
            {
                // Exceptions are caught per event, so one bad event does not end the loop for this
                // component id.
                try
                {
                    ProcessEvent(evt);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex,
                        "AtlasValueReactor: error processing event on componentId {ComponentId}, entityId {EntityId}",
                        evt.ComponentId, evt.EntityId);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown: cancellation is the expected terminal path.
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "AtlasValueReactor forwarding loop for componentId {ComponentId} crashed",
                componentId);
        }
    }

    /// <summary>
    /// Per-event handler. Fires the composite target for the
    /// (componentId, entityId) pair if any, then the compound target if
    /// any; otherwise resolves the leaf target, generation-matches, and
    /// dispatches the value (or watermark) row onto the property groups
    /// and, unless the leaf is a compound leaf or composite member, onto
    /// the instance/type delta groups. When no index entry exists,
    /// generation doesn't match, or the binding has been removed since
    /// the event was queued, no-op.
    /// </summary>
    private void ProcessEvent(PropertyChangeEvent evt)
    {
        // Composite-member fanout fires first, independently of the leaf
        // and compound branches below.
        if (_compositeMemberTrigger.TryGetValue((evt.ComponentId, evt.EntityId), out var compositeTarget)
            && GenerationMatches(evt, compositeTarget.Generation))
        {
            DispatchComposite(evt, compositeTarget);
        }

        // Compound-property detection: if this (componentId, entityId) hits a
        // compound-typed binding, dispatch the recomposed compound row and
        // stop — the leaf branch does not fire for compound hits.
        if (_compoundReverseIndex.TryGetValue((evt.ComponentId, evt.EntityId), out var compoundTarget))
        {
            if (GenerationMatches(evt, compoundTarget.Generation))
                DispatchCompound(evt, compoundTarget);
            return;
        }

        // Events for pairs that are no longer indexed end here. This covers entries removed by a
        // rebuild while their bus subscription stays open, which makes stale subscriptions
        // harmless.
        if (!_reverseIndex.TryGetValue((evt.ComponentId, evt.EntityId), out var target)) return;

        // Generation-tag filter: when the event carries a non-zero
        // generation that differs from the target's, the event is
        // stale (from a previous world). Reject silently.
        if (!GenerationMatches(evt, target.Generation)) return;

        var cached = _worldCache.Get(target.Branch, target.Domain);
        if (cached is null) return;

        var (archetype, position) = cached.World.GetEntity(evt.EntityId);
        var column = archetype.GetColumnUntyped(evt.ComponentId);
        // A null column means this archetype no longer carries the component. The entity id can
        // resolve to a different layout than the one captured at index time, even when the
        // generation matches.
        if (column is null) return; // binding removed since the event was queued

        // Group names shared by both event shapes below.
        var fineGroup    = AtlasHubGroupNames.InstanceProperty(target.Branch, target.Domain, target.InstanceUri, target.PropertyUri);
        var instanceSliverGroup = AtlasHubGroupNames.Instance(target.Branch, target.Domain, target.InstanceUri);
        var deltaInstanceGroup = AtlasHubGroupNames.WithDelta(instanceSliverGroup);
        var typeSliverProp = AtlasHubGroupNames.TypeProperty(target.Branch, target.Domain, target.TypeUri, target.PropertyUri);
        var typeSliverType = AtlasHubGroupNames.Type(target.Branch, target.Domain, target.TypeUri);
        var deltaTypeGroup = AtlasHubGroupNames.WithDelta(typeSliverType);

        if (evt is PropertyValueChanged valueChanged)
        {
            // A single dispatch timestamp is shared by all rows from this event, so every group
            // reports the same dispatch time.
            var dispatchedAt = DateTime.UtcNow;
            var dispatchedAtTicks = dispatchedAt.Ticks;
            // Only watermark groups carry the event's frame timestamp. Plain groups get null in
            // that slot.
            var frameTimestamps = new long[] { valueChanged.Timestamp };
            var instanceUri = target.InstanceUri;

            // Single-column typed RowSet, built once and reused for the
            // instance-property and type-property groups.
            var columnXsdRange = RowSetBuilder.GetColumnXsdRange(cached.World, archetype, evt.ComponentId);
            var typedColumns = RowSetBuilder.SingleColumnFromValue(target.PropertyUri, valueChanged.Value, columnXsdRange);
            _registry.Dispatch(fineGroup, new ValueRowSetDto(
                null, typedColumns, null, dispatchedAtTicks, null, null));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(fineGroup), new ValueRowSetDto(
                null, typedColumns, frameTimestamps, dispatchedAtTicks, null, null));

            _registry.Dispatch(typeSliverProp, new ValueRowSetDto(
                new[] { instanceUri }, typedColumns, null, dispatchedAtTicks, null, null));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(typeSliverProp), new ValueRowSetDto(
                new[] { instanceUri }, typedColumns, frameTimestamps, dispatchedAtTicks, null, null));

            // Compound leaves and composite members skip the instance/type
            // delta groups; their compound or composite targets cover them.
            if (target.IsCompoundLeaf || target.IsCompositeMember) return;

            // Instance/type delta dispatch: one archetype-width row with the
            // changed cell populated and every other column marked null.
            var (deltaRow, deltaColumnNulls) = RowSetBuilder.DeltaRowFromValue(
                cached.World, valueChanged.EntityId, archetype, valueChanged.ComponentId, valueChanged.Value);
            _registry.Dispatch(deltaInstanceGroup, new ValueRowSetDto(
                null, deltaRow, null, dispatchedAtTicks, null, deltaColumnNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaInstanceGroup), new ValueRowSetDto(
                null, deltaRow, frameTimestamps, dispatchedAtTicks, null, deltaColumnNulls));
            var deltaTypeUris = new[] { instanceUri };
            _registry.Dispatch(deltaTypeGroup, new ValueRowSetDto(
                deltaTypeUris, deltaRow, null, dispatchedAtTicks, null, deltaColumnNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaTypeGroup), new ValueRowSetDto(
                deltaTypeUris, deltaRow, frameTimestamps, dispatchedAtTicks, null, deltaColumnNulls));
        }
        else if (evt is PropertyWatermarkAdvanced)
        {
            // Watermark advanced for this property: push an all-null row
            // carrying the frame timestamp onto the watermarked groups only.
            var tsNow = DateTime.UtcNow;
            var ticksNow = tsNow.Ticks;
            var frameTimestamps = new long[] { evt.Timestamp };
            var instanceUri = target.InstanceUri;

            var columnXsdRange = RowSetBuilder.GetColumnXsdRange(cached.World, archetype, evt.ComponentId);
            // The null row is built using the live column's type and range, so its schema matches
            // the value rows sent on the same groups.
            var (watermarkColumns, watermarkNulls) = RowSetBuilder.SingleColumnNull(target.PropertyUri, column, columnXsdRange);
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(fineGroup), new ValueRowSetDto(
                null, watermarkColumns, frameTimestamps, ticksNow, null, watermarkNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(typeSliverProp), new ValueRowSetDto(
                new[] { instanceUri }, watermarkColumns, frameTimestamps, ticksNow, null, watermarkNulls));

            // Same suppression as the value case above.
            if (target.IsCompoundLeaf || target.IsCompositeMember) return;

            // Instance/type delta watermark dispatch: full archetype-width
            // row with every cell marked null.
            var (fullRow, fullNulls) = RowSetBuilder.FullRowAllNulls(cached.World, archetype);
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaInstanceGroup), new ValueRowSetDto(
                null, fullRow, frameTimestamps, ticksNow, null, fullNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaTypeGroup), new ValueRowSetDto(
                new[] { instanceUri }, fullRow, frameTimestamps, ticksNow, null, fullNulls));
        }
    }

    /// <summary>
    /// Compound dispatch: a bus event hit a compound-typed binding.
    /// Recomposes the compound row from the cached archetype's leaf
    /// component values and dispatches it onto the instance/type compound
    /// property groups, plus the delta rows onto the instance/type delta
    /// groups unless the compound is a composite member.
    /// </summary>
    private void DispatchCompound(PropertyChangeEvent evt, CompoundScopedTarget compoundTarget)
    {
        var cached = _worldCache.Get(compoundTarget.Branch, compoundTarget.Domain);
        if (cached is null) return;

        var (archetype, _) = cached.World.GetEntity(evt.EntityId);

        var fineGroup = AtlasHubGroupNames.InstanceCompoundProperty(
            compoundTarget.Branch, compoundTarget.Domain, compoundTarget.InstanceUri, compoundTarget.CompoundUri);
        var fineWatermarkGroup = AtlasHubGroupNames.WithWatermarks(fineGroup);
        var typeSliverCompProp = AtlasHubGroupNames.TypeCompoundProperty(
            compoundTarget.Branch, compoundTarget.Domain, compoundTarget.TypeUri, compoundTarget.CompoundUri);
        var typeSliverCompPropWm = AtlasHubGroupNames.WithWatermarks(typeSliverCompProp);
        var instanceSliverGroup = AtlasHubGroupNames.Instance(compoundTarget.Branch, compoundTarget.Domain, compoundTarget.InstanceUri);
        var deltaInstanceGroup = AtlasHubGroupNames.WithDelta(instanceSliverGroup);
        var typeSliverType = AtlasHubGroupNames.Type(compoundTarget.Branch, compoundTarget.Domain, compoundTarget.TypeUri);
        var deltaTypeGroup = AtlasHubGroupNames.WithDelta(typeSliverType);

        var dispatchedAt = DateTime.UtcNow;
        var dispatchedAtTicks = dispatchedAt.Ticks;

        if (evt is PropertyValueChanged compoundValueChanged)
        {
            // When the value is a CompoundLeafSnapshot, both the compound
            // row and the delta row are built from its leaf values;
            // otherwise they are read from the cached world.
            CompoundRowSet? compoundRow;
            bool[]? compoundColumnNulls;
            CompoundRowSet? deltaCompoundRow;
            bool[]? deltaCompoundColumnNulls;
            if (compoundValueChanged.Value is CompoundLeafSnapshot snapshot)
            {
                (compoundRow, compoundColumnNulls) = RowSetBuilder.CompoundRowFromSnapshot(
                    cached.World, archetype, compoundTarget.LeafComponentIds, snapshot.LeafValues);
                (deltaCompoundRow, deltaCompoundColumnNulls) = RowSetBuilder.DeltaRowFromCompoundSnapshot(
                    cached.World, evt.EntityId, archetype, compoundTarget.LeafComponentIds, snapshot.LeafValues);
            }
            else
            {
                compoundRow = RowSetBuilder.CompoundRow(cached.World, evt.EntityId, archetype, compoundTarget.LeafComponentIds);
                compoundColumnNulls = null;
                (deltaCompoundRow, deltaCompoundColumnNulls) = RowSetBuilder.DeltaRowFromCompound(
                    cached.World, evt.EntityId, archetype, compoundTarget.LeafComponentIds);
            }

            var fineFrameTimestamps = new long[] { compoundValueChanged.Timestamp };
            var instanceUri = compoundTarget.InstanceUri;
            _registry.Dispatch(fineGroup, new ValueRowSetDto(
                null, compoundRow, null, dispatchedAtTicks, null, compoundColumnNulls));
            _registry.Dispatch(fineWatermarkGroup, new ValueRowSetDto(
                null, compoundRow, fineFrameTimestamps, dispatchedAtTicks, null, compoundColumnNulls));
            _registry.Dispatch(typeSliverCompProp, new ValueRowSetDto(
                new[] { instanceUri }, compoundRow, null, dispatchedAtTicks, null, compoundColumnNulls));
            _registry.Dispatch(typeSliverCompPropWm, new ValueRowSetDto(
                new[] { instanceUri }, compoundRow, fineFrameTimestamps, dispatchedAtTicks, null, compoundColumnNulls));

            // Composite members skip the instance/type delta groups; the
            // per-member composite targets cover them.
            if (compoundTarget.IsCompositeMember) return;

            _registry.Dispatch(deltaInstanceGroup, new ValueRowSetDto(
                null, deltaCompoundRow, null, dispatchedAtTicks, null, deltaCompoundColumnNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaInstanceGroup), new ValueRowSetDto(
                null, deltaCompoundRow, fineFrameTimestamps, dispatchedAtTicks, null, deltaCompoundColumnNulls));
            var deltaTypeUris = new[] { instanceUri };
            _registry.Dispatch(deltaTypeGroup, new ValueRowSetDto(
                deltaTypeUris, deltaCompoundRow, null, dispatchedAtTicks, null, deltaCompoundColumnNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaTypeGroup), new ValueRowSetDto(
                deltaTypeUris, deltaCompoundRow, fineFrameTimestamps, dispatchedAtTicks, null, deltaCompoundColumnNulls));
        }
        else if (evt is PropertyWatermarkAdvanced)
        {
            // Watermark on the compound: all-null rows carrying the frame
            // timestamp, on the watermarked groups only.
            var frameTimestamps = new long[] { evt.Timestamp };
            var instanceUri = compoundTarget.InstanceUri;
            var (compoundRow, compoundNulls) = RowSetBuilder.CompoundRowAllNulls(cached.World, archetype, compoundTarget.LeafComponentIds);
            _registry.Dispatch(fineWatermarkGroup, new ValueRowSetDto(
                null, compoundRow, frameTimestamps, dispatchedAtTicks, null, compoundNulls));
            _registry.Dispatch(typeSliverCompPropWm, new ValueRowSetDto(
                new[] { instanceUri }, compoundRow, frameTimestamps, dispatchedAtTicks, null, compoundNulls));

            // Same suppression as the value case above.
            if (compoundTarget.IsCompositeMember) return;
            // The instance/type watermark row covers the full archetype width with every cell
            // null, the same shape the leaf path sends.
            var (fullRow, fullNulls) = RowSetBuilder.FullRowAllNulls(cached.World, archetype);
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaInstanceGroup), new ValueRowSetDto(
                null, fullRow, frameTimestamps, dispatchedAtTicks, null, fullNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaTypeGroup), new ValueRowSetDto(
                new[] { instanceUri }, fullRow, frameTimestamps, dispatchedAtTicks, null, fullNulls));
        }
    }

    /// <summary>
    /// Composite dispatch: a bus event hit a member component of a
    /// composite sourced per field. Recomposes the composite row from its
    /// leaf components and dispatches it onto the instance/type composite
    /// property groups, plus the delta rows onto the instance/type delta
    /// groups.
    /// </summary>
    private void DispatchComposite(PropertyChangeEvent evt, CompositeScopedTarget target)
    {
        var cached = _worldCache.Get(target.Branch, target.Domain);
        if (cached is null) return;

        var (archetype, _) = cached.World.GetEntity(evt.EntityId);

        var fineGroup = AtlasHubGroupNames.InstanceCompositeProperty(
            target.Branch, target.Domain, target.InstanceUri, target.CompositeUri);
        var fineWatermarkGroup = AtlasHubGroupNames.WithWatermarks(fineGroup);
        var typeSliverCompositeProp = AtlasHubGroupNames.TypeCompositeProperty(
            target.Branch, target.Domain, target.TypeUri, target.CompositeUri);
        var typeSliverCompositePropWm = AtlasHubGroupNames.WithWatermarks(typeSliverCompositeProp);
        var instanceSliverGroup = AtlasHubGroupNames.Instance(target.Branch, target.Domain, target.InstanceUri);
        var deltaInstanceGroup = AtlasHubGroupNames.WithDelta(instanceSliverGroup);
        var typeSliverType = AtlasHubGroupNames.Type(target.Branch, target.Domain, target.TypeUri);
        var deltaTypeGroup = AtlasHubGroupNames.WithDelta(typeSliverType);

        var dispatchedAt = DateTime.UtcNow;
        var dispatchedAtTicks = dispatchedAt.Ticks;

        if (evt is PropertyValueChanged compositeValueChanged)
        {
            // Composite rows reuse the compound row builders, with the flattened composite leaves
            // in place of compound leaves. Unlike the other two paths, the composite path has no
            // suppression flag and always dispatches to the delta groups.
            var compositeRow = RowSetBuilder.CompoundRow(cached.World, evt.EntityId, archetype, target.LeafComponentIds);
            var (deltaRow, deltaColumnNulls) = RowSetBuilder.DeltaRowFromCompound(
                cached.World, evt.EntityId, archetype, target.LeafComponentIds);
            var frameTimestamps = new long[] { compositeValueChanged.Timestamp };
            var entityUris = new[] { target.InstanceUri };

            _registry.Dispatch(fineGroup, new ValueRowSetDto(
                null, compositeRow, null, dispatchedAtTicks, null, null));
            _registry.Dispatch(fineWatermarkGroup, new ValueRowSetDto(
                null, compositeRow, frameTimestamps, dispatchedAtTicks, null, null));
            _registry.Dispatch(typeSliverCompositeProp, new ValueRowSetDto(
                entityUris, compositeRow, null, dispatchedAtTicks, null, null));
            _registry.Dispatch(typeSliverCompositePropWm, new ValueRowSetDto(
                entityUris, compositeRow, frameTimestamps, dispatchedAtTicks, null, null));

            _registry.Dispatch(deltaInstanceGroup, new ValueRowSetDto(
                null, deltaRow, null, dispatchedAtTicks, null, deltaColumnNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaInstanceGroup), new ValueRowSetDto(
                null, deltaRow, frameTimestamps, dispatchedAtTicks, null, deltaColumnNulls));
            _registry.Dispatch(deltaTypeGroup, new ValueRowSetDto(
                entityUris, deltaRow, null, dispatchedAtTicks, null, deltaColumnNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaTypeGroup), new ValueRowSetDto(
                entityUris, deltaRow, frameTimestamps, dispatchedAtTicks, null, deltaColumnNulls));
        }
        else if (evt is PropertyWatermarkAdvanced)
        {
            // Watermark on a composite member: all-null rows carrying the
            // frame timestamp, on the watermarked groups only.
            var (compositeRow, compositeNulls) = RowSetBuilder.CompoundRowAllNulls(cached.World, archetype, target.LeafComponentIds);
            // Both null rows are built before any dispatch, so every group gets rows taken from
            // the same archetype.
            var (fullRow, fullNulls) = RowSetBuilder.FullRowAllNulls(cached.World, archetype);
            var frameTimestamps = new long[] { evt.Timestamp };
            var entityUris = new[] { target.InstanceUri };

            _registry.Dispatch(fineWatermarkGroup, new ValueRowSetDto(
                null, compositeRow, frameTimestamps, dispatchedAtTicks, null, compositeNulls));
            _registry.Dispatch(typeSliverCompositePropWm, new ValueRowSetDto(
                entityUris, compositeRow, frameTimestamps, dispatchedAtTicks, null, compositeNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaInstanceGroup), new ValueRowSetDto(
                null, fullRow, frameTimestamps, dispatchedAtTicks, null, fullNulls));
            _registry.Dispatch(AtlasHubGroupNames.WithWatermarks(deltaTypeGroup), new ValueRowSetDto(
                entityUris, fullRow, frameTimestamps, dispatchedAtTicks, null, fullNulls));
        }
    }

    /// <summary>
    /// True if the event carries no generation tag (zero generation) or
    /// the tag matches the target's captured generation. Mismatched events
    /// belong to a previous world version and are rejected.
    /// </summary>
    private static bool GenerationMatches(PropertyChangeEvent evt, long targetGeneration)
        => evt.WorldGeneration == 0 || evt.WorldGeneration == targetGeneration;

    /// <summary>
    /// Reverse-index entry: an (entityId, componentId) under a
    /// (branch, domain)'s world plus the URIs and world generation
    /// the dispatch path needs to address the right groups.
    /// </summary>
    /// <param name="Branch">Branch URI.</param>
    /// <param name="Domain">Domain URI.</param>
    /// <param name="Generation">World generation captured at index time.</param>
    /// <param name="EntityId">Global entity id.</param>
    /// <param name="ComponentId">The column's component id.</param>
    /// <param name="InstanceUri">Short-form instance URI.</param>
    /// <param name="PropertyUri">Short-form property URI.</param>
    /// <param name="TypeUri">Short-form type (archetype name) URI.</param>
    /// <param name="IsCompoundLeaf">True if this column is a leaf of a
    /// compound-typed property binding.</param>
    /// <param name="IsCompositeMember">True if this column is a member of a
    /// composite sourced per field; instance/type delta dispatch is
    /// suppressed for such columns.</param>
    private sealed record WorldScopedTarget(
        string Branch,
        string Domain,
        long Generation,
        int EntityId,
        int ComponentId,
        string InstanceUri,
        string PropertyUri,
        string TypeUri,
        bool IsCompoundLeaf,
        bool IsCompositeMember);

    /// <summary>
    /// <see cref="WorldScopedTarget"/> sibling keyed on a compound column:
    /// one compound column covers N leaf paths, and the dispatch path needs
    /// the leaf-component-id snapshot to recompose the compound row.
    /// </summary>
    /// <param name="Branch">Branch URI.</param>
    /// <param name="Domain">Domain URI.</param>
    /// <param name="Generation">World generation captured at index time.</param>
    /// <param name="EntityId">Global entity id.</param>
    /// <param name="CompoundComponentId">Component id of the compound-datatype column.</param>
    /// <param name="InstanceUri">Short-form instance URI.</param>
    /// <param name="CompoundUri">Short-form compound property URI.</param>
    /// <param name="TypeUri">Short-form type (archetype name) URI.</param>
    /// <param name="LeafComponentIds">Component ids of the compound's leaf
    /// columns, snapshotted at index-build time.</param>
    /// <param name="IsCompositeMember">True if this compound column is a
    /// member or root of a composite sourced per field; mirrors
    /// <see cref="WorldScopedTarget.IsCompositeMember"/>.</param>
    private sealed record CompoundScopedTarget(
        string Branch,
        string Domain,
        long Generation,
        int EntityId,
        int CompoundComponentId,
        string InstanceUri,
        string CompoundUri,
        string TypeUri,
        int[] LeafComponentIds,
        bool IsCompositeMember);

    /// <summary>
    /// Composite reverse-index entry, reached through any of the
    /// composite's member component ids. Carries the composite's flattened
    /// leaf component ids so the dispatch path can recompose the
    /// composite row.
    /// </summary>
    private sealed record CompositeScopedTarget(
        string Branch,
        string Domain,
        long Generation,
        int EntityId,
        int CompositeComponentId,
        string InstanceUri,
        string CompositeUri,
        string TypeUri,
        int[] LeafComponentIds);
}
