/*
 * Keeps connector subscriptions in line with the bound properties found in cached worlds. When a
 * connector advertises, or a world is stored or invalidated, it groups bound property descriptors
 * by binding path and subscribes new paths through the dispatcher in one batch per route. It also
 * retargets or unsubscribes existing subscriptions, and when a connection unregisters it sweeps
 * that connection's subscriptions. Rows, watermarks and statuses from the receiver are routed by
 * subscription id to each target descriptor through the column writer and the property change bus.
 * A per-connection semaphore serializes reconciles and tombstone flushes on one connection, and
 * failed unsubscribes are kept per connector id until a later flush.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.DataStore;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Pushdown;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Implements the subscription info interface through GetAllowedLatency and IsLive. Everything else
/// reacts to events that are wired up in the constructor.
/// </summary>
public sealed class ConnectorSubscriptionOrchestrator : IConnectorSubscriptionInfo
{
    private readonly IConnectorRegistry              _registry;
    private readonly IConnectorRegistryEvents        _registryEvents;
    private readonly IConnectorSubscriptionDispatcher _dispatcher;
    private readonly IConnectorSubscriptionReceiver  _receiver;
    private readonly IBoundColumnWriter              _columnWriter;
    private readonly IPropertyChangeBus              _bus;
    private readonly IWorldCache                     _worldCache;
    private readonly IWorldCacheEvents               _worldCacheEvents;
    private readonly ILogger<ConnectorSubscriptionOrchestrator> _log;

    /// <summary>
    /// Main index from subscription id to its fanout. Rows, watermarks and statuses are routed only
    /// for ids found here.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SubscriptionFanout>            _byId   = new();
    /// <summary>
    /// Reverse index from (connection, binding path) to subscription id. A reconcile that finds a
    /// key here extends the existing fanout instead of sending a second subscribe for the same
    /// path.
    /// </summary>
    private readonly ConcurrentDictionary<SubscriptionKey, Guid>               _keyToId = new();
    /// <summary>
    /// Allowed latency window from the most recent Active or Pending ack for each binding path.
    /// </summary>
    private readonly ConcurrentDictionary<string, TimeSpan>                    _allowedLatencyByPath = new(StringComparer.Ordinal);
    /// <summary>
    /// Reference count per binding path. A path counts as live exactly while it has an entry here.
    /// </summary>
    private readonly ConcurrentDictionary<string, int>                         _liveRefByPath        = new(StringComparer.Ordinal);
    /// <summary>
    /// Last non-empty emit per binding path, trimmed to its final row. It is replayed into new
    /// targets when a fanout is retargeted.
    /// </summary>
    private readonly ConcurrentDictionary<string, LastEmit>                    _lastEmitByPath       = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest T seen per binding path from either rows or watermarks. It only ever moves forward.
    /// </summary>
    private readonly ConcurrentDictionary<string, long>                        _lastAttestedTByPath  = new(StringComparer.Ordinal);
    /// <summary>
    /// Subscription ids that still need an unsubscribe sent, keyed by connector id rather than
    /// connection id, so a later connection serving the same connector can flush them.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImmutableHashSet<Guid>>      _tombstonedIdsByConnectorId = new(StringComparer.Ordinal);
    /// <summary>
    /// One single-slot semaphore per connection id, created on first use. It keeps reconciles and
    /// tombstone flushes on one connection from interleaving.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim>               _connectionLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Reconcile tasks that are still running, used as a set. The byte value carries no meaning.
    /// </summary>
    private readonly ConcurrentDictionary<Task, byte>                          _inflightReconciles = new();

    public ConnectorSubscriptionOrchestrator(
        IConnectorRegistry registry,
        IConnectorRegistryEvents registryEvents,
        IConnectorSubscriptionDispatcher dispatcher,
        IConnectorSubscriptionReceiver receiver,
        IBoundColumnWriter columnWriter,
        IPropertyChangeBus bus,
        IWorldCache worldCache,
        IWorldCacheEvents worldCacheEvents,
        ILogger<ConnectorSubscriptionOrchestrator> log)
    {
        _registry        = registry;
        _registryEvents  = registryEvents;
        _dispatcher      = dispatcher;
        _receiver        = receiver;
        _columnWriter    = columnWriter;
        _bus             = bus;
        _worldCache      = worldCache;
        _worldCacheEvents = worldCacheEvents;
        _log             = log;

        // Handlers are attached here, so events can start reconciles as soon as construction
        // finishes.
        _registryEvents.ConnectorAdvertised  += HandleConnectorAdvertised;
        _registryEvents.ConnectorUnregistered += HandleConnectorUnregistered;
        _worldCacheEvents.WorldStored        += HandleWorldStored;
        _worldCacheEvents.WorldInvalidated   += HandleWorldInvalidated;
        _receiver.RowsReceived               += HandleRowsReceived;
        _receiver.StatusReceived             += HandleStatusReceived;
        _receiver.WatermarkReceived          += HandleWatermarkReceived;
    }

    public TimeSpan? GetAllowedLatency(string bindingPath)
    {
        ArgumentNullException.ThrowIfNull(bindingPath);
        // Returns null when the last ack carried no window or the path has no subscription.
        return _allowedLatencyByPath.TryGetValue(bindingPath, out var window) ? window : null;
    }

    public bool IsLive(string bindingPath)
    {
        ArgumentNullException.ThrowIfNull(bindingPath);
        return _liveRefByPath.ContainsKey(bindingPath);
    }

    private void RecordAllowedLatency(string bindingPath, TimeSpan? allowedLatency)
    {
        // A null latency removes any earlier window, so a re-subscribe without one does not keep a
        // stale value.
        if (allowedLatency is { } window) _allowedLatencyByPath[bindingPath] = window;
        else                             _allowedLatencyByPath.TryRemove(bindingPath, out _);
    }

    /// <summary>
    /// Adds 1 for a new path, otherwise increments. Each retained subscription is matched by one
    /// ReleaseLive when it is removed.
    /// </summary>
    private void RetainLive(string bindingPath)
        => _liveRefByPath.AddOrUpdate(bindingPath, addValue: 1, updateValueFactory: static (_, n) => n + 1);

    private void ReleaseLive(string bindingPath)
    {
        // Decrements with a floor at zero, so an unknown path is added as 0 and removed again just
        // below. For example, 2 becomes 1 and is kept, while 1 becomes 0 and is removed.
        var liveRemaining = _liveRefByPath.AddOrUpdate(
            bindingPath,
            addValue: 0,
            updateValueFactory: static (_, n) => n > 0 ? n - 1 : 0);
        if (liveRemaining == 0)
            _liveRefByPath.TryRemove(new KeyValuePair<string, int>(bindingPath, 0));
    }

    private void HandleConnectorAdvertised(ConnectorAdvertised evt)
    {
        // The task is discarded, so every failure is caught and logged inside the work item rather
        // than observed by a caller.
        _ = RunTrackedReconcile(async () =>
        {
            try
            {
                await ReconcileAdvertisementAsync(evt.ConnectionId, evt.Advertisement);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "ConnectorSubscriptionOrchestrator failed to process advertise for {ConnectionId}",
                    evt.ConnectionId);
            }
        });
    }

    private void HandleConnectorUnregistered(ConnectorUnregistered evt)
    {
        // Runs the sweep off the event thread, tracked so tests can wait for it.
        _ = RunTrackedReconcile(async () =>
        {
            try
            {
                await SweepConnectionAsync(evt.ConnectionId);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "ConnectorSubscriptionOrchestrator failed to sweep connection {ConnectionId}",
                    evt.ConnectionId);
            }
        });
    }

    /// <summary>
    /// Removes every subscription that belonged to an unregistered connection, then tries to
    /// unsubscribe those ids through another registered connection that serves the same connector.
    /// </summary>
    private async Task SweepConnectionAsync(string connectionId)
    {
        var orphanedIds = new List<Guid>();
        var orphanedKeys = new List<SubscriptionKey>();
        var orphanedFanouts = new List<SubscriptionFanout>();
        // Matches are gathered first so the ids, keys and fanouts can be removed in separate
        // passes and grouped by connector afterwards.
        foreach (var kvp in _byId)
        {
            if (kvp.Value.ConnectionId == connectionId)
            {
                orphanedIds.Add(kvp.Key);
                orphanedKeys.Add(new SubscriptionKey(connectionId, kvp.Value.BindingPath));
                orphanedFanouts.Add(kvp.Value);
            }
        }
        if (orphanedIds.Count == 0) return;

        // Watermarks are reset before removal, so the bus does not keep advanced watermarks for
        // properties that will get no further data from this subscription.
        foreach (var f in orphanedFanouts)
            foreach (var d in f.Targets) ResetWatermarkForDescriptor(d);
        foreach (var id in orphanedIds)       _byId.TryRemove(id, out _);
        foreach (var key in orphanedKeys)     _keyToId.TryRemove(key, out _);
        foreach (var f in orphanedFanouts)
        {
            // Only the latency window and the live count are dropped here. Per the log, cells keep
            // their last written value.
            _allowedLatencyByPath.TryRemove(f.BindingPath, out _);
            ReleaseLive(f.BindingPath);
        }

        _log.LogInformation(
            "Connector {ConnectionId} unregistered — swept {Count} subscription(s). Affected SoA cells retain last value.",
            connectionId, orphanedIds.Count);

        // Groups the orphaned ids by connector id, because the unsubscribe must go through a
        // connection that currently serves that connector.
        var byConnectorId = new Dictionary<string, List<Guid>>(StringComparer.Ordinal);
        foreach (var f in orphanedFanouts)
        {
            if (!byConnectorId.TryGetValue(f.Route.ConnectorId, out var list))
                byConnectorId[f.Route.ConnectorId] = list = new List<Guid>();
            list.Add(f.SubscriptionId);
        }

        // The unregistered connection is presumably gone from the snapshot, so this looks for
        // another registered connection that advertises the same connector id.
        var registered = _registry.Snapshot();
        foreach (var (connectorId, ids) in byConnectorId)
        {
            // Ids are tombstoned before any flush is attempted, so they are kept even when no live
            // connection serves the connector.
            TombstoneIds(connectorId, ids);

            var liveConnector = registered.FirstOrDefault(c =>
                string.Equals(c.Advertisement.ConnectorId, connectorId, StringComparison.Ordinal));
            // When no connection serves the connector, the ids wait in the tombstone map until
            // that connector advertises again and ReconcileLockedAsync flushes them.
            if (liveConnector is null) continue;

            // Takes the live connection's lock, so this flush does not interleave with a reconcile
            // running on that connection.
            var sem = _connectionLocks.GetOrAdd(liveConnector.ConnectionId, _ => new SemaphoreSlim(1, 1));
            await sem.WaitAsync();
            try
            {
                await FlushTombstonesAsync(connectorId, liveConnector.ConnectionId);
            }
            finally
            {
                sem.Release();
            }
        }
    }

    /// <summary>
    /// Merges ids into the connector's tombstone set. The union collapses duplicates and keeps ids
    /// left over from earlier failed flushes.
    /// </summary>
    private void TombstoneIds(string connectorId, IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0) return;
        var idSet = ids.ToImmutableHashSet();
        _tombstonedIdsByConnectorId.AddOrUpdate(connectorId,
            addValue: idSet,
            updateValueFactory: (_, existing) => existing.Union(idSet));
    }

    private async Task FlushTombstonesAsync(string connectorId, string connectionId)
    {
        // TryRemove takes the whole set atomically, so two concurrent flushers cannot both send
        // the same ids. Returns early when nothing is pending.
        if (!_tombstonedIdsByConnectorId.TryRemove(connectorId, out var ids) || ids.Count == 0) return;

        // The route carries only the connection and connector ids. The datasource id and the extra
        // properties are left empty.
        var route = new ConnectorRoute(connectionId, connectorId, string.Empty, ImmutableDictionary<string, string>.Empty);
        try
        {
            await _dispatcher.UnsubscribeAsync(route, ids.ToArray(), CancellationToken.None);
            _log.LogInformation(
                "Unsubscribed {Count} stale subscription id(s) tombstoned for connector {ConnectorId}, flushed on connection {ConnectionId} (#1556).",
                ids.Count, connectorId, connectionId);
        }
        catch (Exception ex)
        {
            // On failure the taken ids are merged back, so the next flush for this connector
            // retries them together with any ids added in the meantime.
            TombstoneIds(connectorId, ids);
            _log.LogWarning(ex,
                "Failed to flush {Count} tombstoned subscription id(s) to connector {ConnectorId}; will retry on its next reconcile.",
                ids.Count, connectorId);
        }
    }

    private void HandleWorldStored(WorldStored evt)
    {
        // Retargets or orphans existing subscriptions first, then reconciles every registered
        // connector at the same time, so paths newly bound by the stored world get subscribed.
        // Reconciles on the same connection are still serialized by that connection's semaphore.
        _ = RunTrackedReconcile(async () =>
        {
            try
            {
                await ReconcileAfterWorldChangeAsync();
                var registered = _registry.Snapshot();
                var tasks = new List<Task>(registered.Count);
                foreach (var entry in registered)
                    tasks.Add(ReconcileAdvertisementAsync(entry.ConnectionId, entry.Advertisement));
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "ConnectorSubscriptionOrchestrator failed to process WorldStored for {Branch}/{Domain}",
                    evt.Cached.Branch, evt.Cached.Domain);
            }
        });
    }

    private void HandleWorldInvalidated(WorldInvalidated evt)
    {
        // Invalidation only retargets or removes subscriptions. It never subscribes new paths.
        _ = RunTrackedReconcile(async () =>
        {
            try
            {
                await ReconcileAfterWorldChangeAsync();
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "ConnectorSubscriptionOrchestrator failed to reconcile after invalidation of {Branch}/{Domain}",
                    evt.Branch, evt.Domain);
            }
        });
    }

    /// <summary>
    /// Runs without taking any connection lock. It compares each fanout against the descriptors now
    /// bound in the cached worlds.
    /// </summary>
    private async Task ReconcileAfterWorldChangeAsync()
    {
        var pathGroups = GroupBoundDescriptorsByPath();

        var orphansByRoute = new Dictionary<ConnectorRoute, List<Guid>>();
        foreach (var (subId, fanout) in _byId)
        {
            // A binding path that is no longer bound in any cached world is an orphan. Orphans are
            // grouped by route so each route gets a single unsubscribe call.
            if (!pathGroups.TryGetValue(fanout.BindingPath, out var descriptors))
            {
                if (!orphansByRoute.TryGetValue(fanout.Route, out var ids))
                    orphansByRoute[fanout.Route] = ids = new List<Guid>();
                ids.Add(subId);
                continue;
            }

            var newTargets = descriptors.ToImmutableArray();
            // Target lists are compared as multisets, so changing only their order does not
            // trigger a retarget.
            if (!TargetsEquivalent(fanout.Targets, newTargets))
            {
                // Both the old and new targets have their watermarks reset, so no property keeps a
                // watermark carried over from the previous fanout.
                foreach (var d in fanout.Targets) ResetWatermarkForDescriptor(d);
                foreach (var d in newTargets)     ResetWatermarkForDescriptor(d);

                // The update succeeds only if the entry still equals the fanout read above. If
                // another writer replaced it first, the retarget is skipped and nothing is
                // replayed.
                if (_byId.TryUpdate(subId, fanout with { Targets = newTargets }, fanout))
                {
                    _log.LogInformation(
                        "Subscription {SubscriptionId} on {BindingPath} fanout retargeted: {OldCount} → {NewCount} bound property/properties.",
                        subId, fanout.BindingPath, fanout.Targets.Length, newTargets.Length);
                    // Replays the cached emit so newly bound properties get a value without
                    // waiting for the next emit.
                    ReplayLastEmit(fanout.BindingPath, newTargets);
                }
            }
        }

        foreach (var (route, ids) in orphansByRoute)
        {
            foreach (var id in ids)
            {
                // Watermarks are reset while the fanout can still be read, before it is removed.
                if (_byId.TryGetValue(id, out var orphan))
                    foreach (var d in orphan.Targets) ResetWatermarkForDescriptor(d);
                if (_byId.TryRemove(id, out var removed))
                {
                    _keyToId.TryRemove(new SubscriptionKey(removed.ConnectionId, removed.BindingPath), out _);
                    _allowedLatencyByPath.TryRemove(removed.BindingPath, out _);
                    ReleaseLive(removed.BindingPath);
                    // Unlike the status and sweep paths, this path also drops the cached emit and
                    // attested T for the path.
                    _lastEmitByPath.TryRemove(removed.BindingPath, out _);
                    _lastAttestedTByPath.TryRemove(removed.BindingPath, out _);
                }
            }

            // Local state is already gone before the remote call. If the call throws, the ids are
            // tombstoned under the route's connector id for a later flush.
            try
            {
                await _dispatcher.UnsubscribeAsync(route, ids, CancellationToken.None);
            }
            catch (Exception ex)
            {
                TombstoneIds(route.ConnectorId, ids);
                _log.LogWarning(ex,
                    "UnsubscribeAsync threw for {Count} orphan(s) on {ConnectionId}/{DatasourceId}; local state is already cleaned up, ids tombstoned for retry.",
                    ids.Count, route.ConnectionId, route.DatasourceId);
            }
            _log.LogInformation(
                "World reconciliation: unsubscribed {Count} orphaned subscription(s) on {ConnectionId}.",
                ids.Count, route.ConnectionId);
        }
    }

    /// <summary>
    /// Multiset match on entity id, component id and the same Cached instance by reference, so a
    /// newly stored world object counts as different even when the ids match. For a = [X, X] and b
    /// = [X, Y], X claims a[0], Y matches nothing and the result is false. The matched flags stop
    /// one entry of a from matching two entries of b.
    /// </summary>
    private static bool TargetsEquivalent(
        ImmutableArray<BoundPropertyDescriptor> a,
        ImmutableArray<BoundPropertyDescriptor> b)
    {
        if (a.Length != b.Length) return false;
        var matched = new bool[a.Length];
        foreach (var db in b)
        {
            var found = false;
            for (var i = 0; i < a.Length; i++)
            {
                if (matched[i]) continue;
                var da = a[i];
                if (da.OwningEntityId == db.OwningEntityId
                    && da.ComponentId == db.ComponentId
                    && ReferenceEquals(da.Cached, db.Cached))
                {
                    matched[i] = true;
                    found = true;
                    break;
                }
            }
            if (!found) return false;
        }
        return true;
    }

    private void HandleRowsReceived(SubscriptionRowsReceived evt)
    {
        // Rows for a subscription id that is not in the index, for example one already removed,
        // are dropped.
        if (!_byId.TryGetValue(evt.SubscriptionId, out var fanout))
        {
            _log.LogDebug(
                "Received rows for unknown subscription {SubscriptionId}; ignoring.",
                evt.SubscriptionId);
            return;
        }

        for (var i = 0; i < fanout.Targets.Length; i++)
        {
            try
            {
                // Each target is written on its own, so one failing write is logged and does not
                // stop the rest.
                _columnWriter.Write(fanout.Targets[i], evt.Rows, evt.AsOfT);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "Writing an emit for binding path '{BindingPath}' into {Label} failed; continuing with the remaining targets.",
                    fanout.BindingPath, fanout.Targets[i].DiagnosticLabel);
            }
        }

        // Only non-empty emits update the replay cache and the attested T.
        if (evt.Rows.RowCount > 0)
        {
            _lastEmitByPath[fanout.BindingPath] = new LastEmit(TrimToLastRow(evt.Rows), evt.AsOfT);
            AdvanceAttested(fanout.BindingPath, evt.AsOfT);
        }
    }

    private static CompoundRowSet TrimToLastRow(CompoundRowSet rows)
    {
        // Returns sets with 0 or 1 rows as they are. For 5 rows, only index 4 is projected from
        // each column into a new 1-row set.
        if (rows.RowCount <= 1) return rows;
        var lastRow = new[] { rows.RowCount - 1 };
        var columns = new Column[rows.Columns.Length];
        for (var i = 0; i < rows.Columns.Length; i++)
            columns[i] = CompoundRowSetHelpers.ProjectColumn(rows.Columns[i], lastRow);
        return new CompoundRowSet(1, columns);
    }

    private void AdvanceAttested(string bindingPath, long t)
    {
        // Keeps the larger value. A stored 10 with an incoming 7 stays 10, and an incoming 12
        // replaces it.
        _lastAttestedTByPath.AddOrUpdate(bindingPath,
            addValue: t,
            updateValueFactory: (_, prev) => prev >= t ? prev : t);
    }

    private void HandleWatermarkReceived(SubscriptionWatermarkReceived evt)
    {
        if (!_byId.TryGetValue(evt.SubscriptionId, out var fanout))
        {
            _log.LogDebug(
                "Received watermark T={WatermarkT} for unknown subscription {SubscriptionId}; ignoring.",
                evt.WatermarkT, evt.SubscriptionId);
            return;
        }

        // Publishes the watermark to every target before recording it as attested for the path.
        for (var i = 0; i < fanout.Targets.Length; i++)
            PublishWatermarkForDescriptor(fanout.Targets[i], evt.WatermarkT);

        AdvanceAttested(fanout.BindingPath, evt.WatermarkT);
    }

    /// <summary>
    /// Publishes one watermark event for each leaf component of the binding and one for the
    /// descriptor's own component, each tagged with the generation of the descriptor's cached
    /// world.
    /// </summary>
    private void PublishWatermarkForDescriptor(BoundPropertyDescriptor descriptor, long watermarkT)
    {
        var generation = descriptor.Cached.World.Generation;
        if (descriptor.Binding is not null)
        {
            foreach (var (_, compId) in descriptor.Binding.LeafPathToCompId)
                _bus.Publish(new PropertyWatermarkAdvanced(descriptor.OwningEntityId, compId, watermarkT) { WorldGeneration = generation });
        }
        _bus.Publish(new PropertyWatermarkAdvanced(descriptor.OwningEntityId, descriptor.ComponentId, watermarkT) { WorldGeneration = generation });
    }

    /// <summary>
    /// Resets the same set of components that PublishWatermarkForDescriptor publishes to.
    /// </summary>
    private void ResetWatermarkForDescriptor(BoundPropertyDescriptor descriptor)
    {
        if (descriptor.Binding is not null)
        {
            foreach (var (_, compId) in descriptor.Binding.LeafPathToCompId)
                _bus.ResetWatermark(descriptor.OwningEntityId, compId);
        }
        _bus.ResetWatermark(descriptor.OwningEntityId, descriptor.ComponentId);
    }

    /// <summary>
    /// Writes the cached last row into the targets. If a watermark later than that emit was
    /// attested, it is published as well. For example, with an emit at T = 100 and an attested T of
    /// 120, rows are written at 100 and then 120 is published. With an attested T of 100, nothing
    /// is published.
    /// </summary>
    private void ReplayLastEmit(string bindingPath, ImmutableArray<BoundPropertyDescriptor> targets)
    {
        if (targets.IsDefaultOrEmpty) return;
        if (!_lastEmitByPath.TryGetValue(bindingPath, out var last)) return;

        for (var i = 0; i < targets.Length; i++)
            _columnWriter.Write(targets[i], last.Rows, last.AsOfT);

        if (_lastAttestedTByPath.TryGetValue(bindingPath, out var lastAttested)
            && lastAttested > last.AsOfT)
        {
            for (var i = 0; i < targets.Length; i++)
                PublishWatermarkForDescriptor(targets[i], lastAttested);
        }

        _log.LogInformation(
            "Rehydrated {TargetCount} target(s) on {BindingPath} from cached emit at T={AsOfT}.",
            targets.Length, bindingPath, last.AsOfT);
    }

    private void HandleStatusReceived(SubscriptionStatusReceived evt)
    {
        // Faulted and Removed both end the subscription. Active is only logged. Pending and
        // NotSupported are treated as unexpected here and only logged.
        switch (evt.Status)
        {
            case SubscriptionStatus.Faulted:
            case SubscriptionStatus.Removed:
            {
                // Resets watermarks, then removes the subscription from both indexes. The cached
                // emit and attested T for the path stay in place.
                if (_byId.TryGetValue(evt.SubscriptionId, out var terminated))
                {
                    foreach (var d in terminated.Targets) ResetWatermarkForDescriptor(d);
                }
                if (_byId.TryRemove(evt.SubscriptionId, out var removed))
                {
                    _keyToId.TryRemove(new SubscriptionKey(removed.ConnectionId, removed.BindingPath), out _);
                    _allowedLatencyByPath.TryRemove(removed.BindingPath, out _);
                    ReleaseLive(removed.BindingPath);
                    _log.LogInformation(
                        "Subscription {SubscriptionId} on {BindingPath} terminated ({Status}) (was fanning to {TargetCount} bound property/properties). SoA cells retain last value. Reason: {Reason}",
                        evt.SubscriptionId, removed.BindingPath, evt.Status, removed.Targets.Length, evt.Reason);
                }
                break;
            }
            case SubscriptionStatus.Active:
                _log.LogDebug(
                    "Subscription {SubscriptionId} on {BindingPath} active.",
                    evt.SubscriptionId,
                    _byId.TryGetValue(evt.SubscriptionId, out var s) ? s.BindingPath : "(unknown)");
                break;
            case SubscriptionStatus.Pending:
            case SubscriptionStatus.NotSupported:
                _log.LogWarning(
                    "Unexpected mid-stream status {Status} for subscription {SubscriptionId}.",
                    evt.Status, evt.SubscriptionId);
                break;
            default:
                break;
        }
    }

    private async Task ReconcileAdvertisementAsync(string connectionId, ConnectorAdvertisement advertisement)
    {
        // Serializes reconciles per connection id, so two advertisements from one connection
        // cannot subscribe the same path twice.
        var sem = _connectionLocks.GetOrAdd(connectionId, _ => new SemaphoreSlim(1, 1));
        await sem.WaitAsync();
        try
        {
            await ReconcileLockedAsync(connectionId, advertisement);
        }
        finally
        {
            sem.Release();
        }
    }

    private async Task ReconcileLockedAsync(string connectionId, ConnectorAdvertisement advertisement)
    {
        try
        {
            await ReconcileSubscriptionsLockedAsync(connectionId, advertisement);
        }
        finally
        {
            // The flush runs in finally, so tombstones for this connector are sent even when the
            // subscription reconcile throws or returns early.
            await FlushTombstonesAsync(advertisement.ConnectorId, connectionId);
        }
    }

    private async Task ReconcileSubscriptionsLockedAsync(string connectionId, ConnectorAdvertisement advertisement)
    {
        var pathGroups = GroupBoundDescriptorsByPath();
        // With no bound properties in any cached world there is nothing to subscribe.
        if (pathGroups.Count == 0) return;

        var pendingByRoute = new Dictionary<ConnectorRoute, List<PendingSubscription>>();
        foreach (var (bindingPath, descriptors) in pathGroups)
        {
            // Skips paths that the registry cannot resolve and paths that resolve to a different
            // connection.
            if (!_registry.TryResolve(bindingPath, out var resolvedRoute, out var wirePath))
                continue;
            if (!string.Equals(resolvedRoute.ConnectionId, connectionId, StringComparison.Ordinal))
                continue;

            var key = new SubscriptionKey(connectionId, bindingPath);
            if (_keyToId.TryGetValue(key, out var existingId))
            {
                // An existing subscription for this connection and path gets the descriptors
                // merged into its fanout, and no new request is sent.
                UpdateFanoutTargets(existingId, descriptors);
                continue;
            }

            // Each new path gets a fresh id. The request carries the wire path from TryResolve
            // rather than the binding path.
            var pending = new PendingSubscription(
                Id:       Guid.NewGuid(),
                Key:      key,
                WirePath: wirePath!,
                Route:    resolvedRoute,
                Targets:  descriptors.ToImmutableArray());
            // Pending subscriptions are bucketed by route, so each route is sent one
            // SubscribeAsync batch.
            if (!pendingByRoute.TryGetValue(resolvedRoute, out var bucket))
                pendingByRoute[resolvedRoute] = bucket = new List<PendingSubscription>();
            bucket.Add(pending);
        }

        if (pendingByRoute.Count == 0) return;

        foreach (var (route, pendings) in pendingByRoute)
        {
            var requests = new SubscriptionRequest[pendings.Count];
            for (var i = 0; i < pendings.Count; i++)
            {
                var p = pendings[i];
                requests[i] = new SubscriptionRequest(
                    SubscriptionId: p.Id,
                    BindingPath:    p.WirePath,
                    Pushdown:       PushdownRequest.Empty,
                    DiagnosticLabel: BuildDiagnosticLabel(p.Key.BindingPath, p.Targets));
            }

            IReadOnlyList<SubscriptionAck> acks;
            try
            {
                acks = await _dispatcher.SubscribeAsync(route, requests, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "SubscribeAsync threw for route {ConnectionId}/{DatasourceId}; skipping {Count} pending subscription(s).",
                    route.ConnectionId, route.DatasourceId, pendings.Count);
                continue;
            }

            // Acks are paired with pending subscriptions by position, so they must come back in
            // request order.
            for (var i = 0; i < acks.Count; i++)
            {
                var ack = acks[i];
                var pending = pendings[i];
                switch (ack.Status)
                {
                    // Active and Pending are both kept as live subscriptions; any other ack drops
                    // the pending.
                    case SubscriptionStatus.Active or SubscriptionStatus.Pending:
                        // The recorded connection is the reconciling one, which matched the
                        // resolved route's connection above.
                        var fanout = new SubscriptionFanout(
                            SubscriptionId: pending.Id,
                            ConnectionId:   connectionId,
                            BindingPath:    pending.Key.BindingPath,
                            Route:          pending.Route,
                            Targets:        pending.Targets);
                        // Both indexes are filled together, before the latency window and the live
                        // count are recorded.
                        _byId[pending.Id]    = fanout;
                        _keyToId[pending.Key] = pending.Id;
                        RecordAllowedLatency(pending.Key.BindingPath, ack.AllowedLatency);
                        RetainLive(pending.Key.BindingPath);
                        _log.LogInformation(
                            "Subscribed {SubscriptionId} on {BindingPath} via {ConnectionId}/{DatasourceId} fanning to {TargetCount} bound property/properties ({Status})",
                            pending.Id, pending.Key.BindingPath, connectionId,
                            pending.Route.DatasourceId, pending.Targets.Length, ack.Status);
                        break;
                    default:
                        _log.LogDebug(
                            "Subscription {SubscriptionId} on {BindingPath} ack'd {Status}, not retained.",
                            pending.Id, pending.Key.BindingPath, ack.Status);
                        break;
                }
            }
        }
    }

    private void UpdateFanoutTargets(
        Guid subscriptionId,
        IReadOnlyList<BoundPropertyDescriptor> descriptors)
    {
        // Add-only merge into the existing fanout. Targets are never removed here, and a
        // descriptor whose entity and component are already present is skipped even if it comes
        // from another Cached instance. If the id is gone by the time of the update, the add
        // factory throws InvalidOperationException, which propagates out of the reconcile.
        _byId.AddOrUpdate(subscriptionId,
            addValueFactory: _ => throw new InvalidOperationException(
                $"Cannot extend fanout for unknown subscription {subscriptionId}"),
            updateValueFactory: (_, existing) =>
            {
                var current = existing.Targets;
                foreach (var d in descriptors)
                {
                    var dup = false;
                    foreach (var e in current)
                    {
                        if (e.OwningEntityId == d.OwningEntityId && e.ComponentId == d.ComponentId)
                        {
                            dup = true;
                            break;
                        }
                    }
                    if (!dup) current = current.Add(d);
                }
                return existing with { Targets = current };
            });
    }

    /// <summary>
    /// Indexes every cached world and groups descriptors by binding path. A path bound in two
    /// worlds gets one list holding descriptors from both.
    /// </summary>
    private Dictionary<string, List<BoundPropertyDescriptor>> GroupBoundDescriptorsByPath()
    {
        var worlds = _worldCache.List();
        var grouped = new Dictionary<string, List<BoundPropertyDescriptor>>(StringComparer.Ordinal);
        foreach (var (branch, domain, _) in worlds)
        {
            var cached = _worldCache.Get(branch, domain);
            // A world that was listed but is no longer returned by Get is skipped.
            if (cached is null) continue;
            foreach (var descriptor in BoundPropertyIndexer.Index(cached))
            {
                if (!grouped.TryGetValue(descriptor.BindingPath, out var list))
                {
                    list = new List<BoundPropertyDescriptor>();
                    grouped[descriptor.BindingPath] = list;
                }
                list.Add(descriptor);
            }
        }
        return grouped;
    }

    private static string BuildDiagnosticLabel(
        string bindingPath, IReadOnlyList<BoundPropertyDescriptor> descriptors)
    {
        // One descriptor uses its own label. Otherwise a count is added, so three descriptors on
        // "a.b" give "a.b (x3)".
        if (descriptors.Count == 1)
            return descriptors[0].DiagnosticLabel;
        return $"{bindingPath} (x{descriptors.Count})";
    }

    private Task RunTrackedReconcile(Func<Task> work)
    {
        // The task is registered before its continuation is attached, so even work that finishes
        // at once is still removed by the continuation afterwards.
        var task = Task.Run(work);
        _inflightReconciles[task] = 0;
        task.ContinueWith(
            static (t, state) => ((ConcurrentDictionary<Task, byte>)state!).TryRemove(t, out _),
            _inflightReconciles,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Test hook that waits until no tracked reconcile is running.
    /// </summary>
    internal async Task WaitForReconcileQuiescenceAsync(CancellationToken ct = default)
    {
        // Repeats until a snapshot is empty, so reconciles started while waiting are awaited too.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var snapshot = _inflightReconciles.Keys.ToArray();
            if (snapshot.Length == 0) return;
            // Failures from the reconciles are swallowed, and so is a cancellation from WaitAsync.
            // The next loop turn then throws through ThrowIfCancellationRequested.
            try { await Task.WhenAll(snapshot).WaitAsync(ct).ConfigureAwait(false); }
            catch { /* swallow exceptions */ }
        }
    }

    /// <summary>
    /// Counts subscriptions, not targets. A fanout with three targets in the given branch and
    /// domain adds 1 because of the break.
    /// </summary>
    public int CountFor(string branch, string domain)
    {
        var count = 0;
        foreach (var f in _byId.Values)
        {
            foreach (var t in f.Targets)
            {
                if (string.Equals(t.Cached.Branch, branch, StringComparison.Ordinal)
                    && string.Equals(t.Cached.Domain, domain, StringComparison.Ordinal))
                {
                    count++;
                    break;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Copies the current ids and target arrays for test assertions.
    /// </summary>
    internal IReadOnlyDictionary<Guid, IReadOnlyList<BoundPropertyDescriptor>> SnapshotForTests()
    {
        var snapshot = new Dictionary<Guid, IReadOnlyList<BoundPropertyDescriptor>>(_byId.Count);
        foreach (var kvp in _byId) snapshot[kvp.Key] = kvp.Value.Targets;
        return snapshot;
    }

    /// <summary>
    /// Lists the (connection, path, id) entries of the key index for tests.
    /// </summary>
    internal IReadOnlyCollection<(string ConnectionId, string BindingPath, Guid Id)> KeyMapForTests()
    {
        var list = new List<(string, string, Guid)>(_keyToId.Count);
        foreach (var kvp in _keyToId)
            list.Add((kvp.Key.ConnectionId, kvp.Key.BindingPath, kvp.Value));
        return list;
    }

    /// <summary>
    /// Exposes only the AsOfT of each cached emit.
    /// </summary>
    internal IReadOnlyDictionary<string, long> RehydrationCacheForTests()
    {
        var snapshot = new Dictionary<string, long>(_lastEmitByPath.Count, StringComparer.Ordinal);
        foreach (var kvp in _lastEmitByPath) snapshot[kvp.Key] = kvp.Value.AsOfT;
        return snapshot;
    }

    /// <summary>
    /// Exposes the tombstone sets themselves, which are immutable, keyed by connector id.
    /// </summary>
    internal IReadOnlyDictionary<string, IReadOnlyCollection<Guid>> TombstonesForTests()
    {
        var snapshot = new Dictionary<string, IReadOnlyCollection<Guid>>(_tombstonedIdsByConnectorId.Count, StringComparer.Ordinal);
        foreach (var kvp in _tombstonedIdsByConnectorId) snapshot[kvp.Key] = kvp.Value;
        return snapshot;
    }

    /// <summary>
    /// Value equality on both strings is what lets it serve as a dictionary key.
    /// </summary>
    private readonly record struct SubscriptionKey(string ConnectionId, string BindingPath);
    private readonly record struct PendingSubscription(
        Guid                                        Id,
        SubscriptionKey                             Key,
        string                                      WirePath,
        ConnectorRoute                              Route,
        ImmutableArray<BoundPropertyDescriptor>     Targets);
    /// <summary>
    /// Cached final row of an emit together with its T, used for replay.
    /// </summary>
    private readonly record struct LastEmit(CompoundRowSet Rows, long AsOfT);

    /// <summary>
    /// Immutable fanout record. Changes are made with `with` and by replacing the entry in the
    /// index.
    /// </summary>
    private sealed record SubscriptionFanout(
        Guid                                    SubscriptionId,
        string                                  ConnectionId,
        string                                  BindingPath,
        ConnectorRoute                          Route,
        ImmutableArray<BoundPropertyDescriptor> Targets);
}
