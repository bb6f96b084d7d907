/*
 * Keeps one running InstanceProjectionWorker per activated key and counts activations, so the
 * worker lives while at least one caller still holds the key. Activate and Deactivate adjust the
 * counts under a single lock, and the world-cache event handlers rebuild or stop the workers whose
 * branch and domain match the event. A worker is built by reading the cached world and resolving
 * the key's uri either to a type (all entities of that archetype) or to one instance entity. The
 * archetype's series and constant units are then enumerated and the worker is started. A key stays
 * registered even when no worker could be built, so a later stored world can supply one. Outside
 * disposal, workers are stopped on a background task after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Subscriptions;
using Selravo.Atlas.Infrastructure.Connectors;
using Microsoft.Extensions.Logging;

namespace Selravo.Atlas.Presentation.Hubs;

/// <summary>
/// Reference-counted lifecycle driver for the InstanceProjection plane.
/// One <see cref="InstanceProjectionWorker"/> per (branch, domain, uri,
/// isType) key with one or more active subscribers; no refcount → no
/// worker.
///
/// Listens to the world cache: when a world is stored, every worker for
/// that (branch, domain) is rebuilt against it; when a world is
/// invalidated, the workers sourced from it are stopped.
/// </summary>
public sealed class InstanceProjectionReactor : IInstanceProjectionLifecycle, IAsyncDisposable
{
    private readonly IWorldCache _worldCache;
    private readonly IWorldCacheEvents _worldCacheEvents;
    private readonly IPropertyChangeBus _bus;
    private readonly IValueSubscriptionRegistry _registry;
    private readonly IPropertyRetrievalServiceFactory _retrievalFactory;
    private readonly TimeProvider _time;
    private readonly LiveProjectionOptions _options;
    private readonly IConnectorSubscriptionInfo _subscriptionInfo;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<InstanceProjectionReactor> _log;

    /// <summary>
    /// Guards _entries and the mutable fields of each Entry; every read and write of them takes
    /// this lock, including from the event handlers, which run on whatever thread raises the event.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<FullRowWorkerKey, Entry> _entries = new();
    /// <summary>
    /// 0 until DisposeAsync runs, then 1; the Interlocked.Exchange there lets the teardown run only
    /// once.
    /// </summary>
    private int _disposed;

    public InstanceProjectionReactor(
        IWorldCache worldCache,
        IWorldCacheEvents worldCacheEvents,
        IPropertyChangeBus bus,
        IValueSubscriptionRegistry registry,
        IPropertyRetrievalServiceFactory retrievalFactory,
        TimeProvider time,
        LiveProjectionOptions options,
        IConnectorSubscriptionInfo subscriptionInfo,
        ILoggerFactory loggerFactory)
    {
        _worldCache = worldCache;
        _worldCacheEvents = worldCacheEvents;
        _bus = bus;
        _registry = registry;
        _retrievalFactory = retrievalFactory;
        _time = time;
        _options = options;
        _subscriptionInfo = subscriptionInfo;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<InstanceProjectionReactor>();

        // These subscriptions are removed again in DisposeAsync.
        _worldCacheEvents.WorldStored += HandleWorldStored;
        _worldCacheEvents.WorldInvalidated += HandleWorldInvalidated;
    }

    /// <summary>Increment refcount for <paramref name="key"/>; build + start the worker on 0→1.</summary>
    public void Activate(FullRowWorkerKey key)
    {
        lock (_lock)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                existing.RefCount++;
                return;
            }

            // The worker is null when the world is not cached or the uri is not found; the entry
            // is still recorded with RefCount 1 so a later WorldStored can build it. Building
            // inside the lock means two concurrent Activate calls for one key cannot both build.
            var worker = TryBuildAndStart(key);
            _entries[key] = new Entry { RefCount = 1, Worker = worker };
        }
    }

    /// <summary>Decrement refcount for <paramref name="key"/>; stop + dispose the worker on 1→0.</summary>
    public void Deactivate(FullRowWorkerKey key)
    {
        InstanceProjectionWorker? toStop = null;
        lock (_lock)
        {
            if (!_entries.TryGetValue(key, out var entry)) return;
            // Example: two Activate calls leave RefCount 2; the first Deactivate drops it to 1 and
            // returns, the second drops it to 0 and removes the entry. A Deactivate for an unknown
            // or already-removed key does nothing.
            if (--entry.RefCount > 0) return;
            _entries.Remove(key);
            toStop = entry.Worker;
        }
        // Stopping happens outside the lock so a slow StopAsync does not block other callers;
        // Worker is null if it was never built.
        if (toStop is not null) StopInBackground(toStop);
    }

    /// <summary>
    /// A fresh world just landed in the cache. Rebuild the worker for
    /// every active key on that (branch, domain) against the new world;
    /// the previous workers are stopped in the background.
    /// </summary>
    private void HandleWorldStored(WorldStored evt)
    {
        var newBranch = evt.Cached.Branch;
        var newDomain = evt.Cached.Domain;
        var toStop = new List<InstanceProjectionWorker>();
        lock (_lock)
        {
            foreach (var (key, entry) in _entries)
            {
                // Ordinal comparison, so branch and domain must match exactly, including case.
                if (!string.Equals(key.Branch, newBranch, StringComparison.Ordinal)) continue;
                if (!string.Equals(key.Domain, newDomain, StringComparison.Ordinal)) continue;
                var oldWorker = entry.Worker;
                // The new worker is started before the old one is stopped, so both can run
                // briefly. Keys that had no worker also get one here, and a failed build leaves
                // the key without a worker until the next store.
                entry.Worker = TryBuildAndStart(key, evt.Cached);
                if (oldWorker is { } w) toStop.Add(w);
            }
        }
        foreach (var w in toStop) StopInBackground(w);
    }

    /// <summary>
    /// The cache entry for (branch, domain) was removed. Stop every
    /// active worker that was sourced from it; the keys stay registered
    /// and get a fresh worker when the world is stored again.
    /// </summary>
    private void HandleWorldInvalidated(WorldInvalidated evt)
    {
        var toStop = new List<InstanceProjectionWorker>();
        lock (_lock)
        {
            foreach (var (key, entry) in _entries)
            {
                if (!string.Equals(key.Branch, evt.Branch, StringComparison.Ordinal)) continue;
                if (!string.Equals(key.Domain, evt.Domain, StringComparison.Ordinal)) continue;
                // The entry itself is kept, so its refcount survives the invalidation.
                if (entry.Worker is null) continue;
                toStop.Add(entry.Worker);
                entry.Worker = null;
            }
        }
        foreach (var w in toStop) StopInBackground(w);
    }

    private InstanceProjectionWorker? TryBuildAndStart(FullRowWorkerKey key)
    {
        var cached = _worldCache.Get(key.Branch, key.Domain);
        return cached is null ? null : TryBuildAndStart(key, cached);
    }

    private InstanceProjectionWorker? TryBuildAndStart(FullRowWorkerKey key, CachedWorld cached)
    {
        var world = cached.World;
        int[] entities;
        Archetype archetype;
        // For a type key the uri is matched against archetype labels; otherwise it is looked up as
        // an instance uri.
        if (key.IsType)
        {
            var a = world.FindArchetypeByLabel(key.Uri);
            if (a is null)
            {
                _log.LogDebug(
                    "InstanceProjectionReactor: type '{Uri}' not found in {Branch}/{Domain}; no worker.",
                    key.Uri, key.Branch, key.Domain);
                return null;
            }
            archetype = a;
            entities = EntitiesOfArchetype(world, a.Id);
        }
        else
        {
            if (!world.UriToEntityIndex.TryGetValue(key.Uri, out var entityIndex))
            {
                _log.LogDebug(
                    "InstanceProjectionReactor: instance '{Uri}' not found in {Branch}/{Domain}; no worker.",
                    key.Uri, key.Branch, key.Domain);
                return null;
            }
            // A single instance still uses its archetype to decide which units are projected, with
            // a one-element entity list.
            var (arch, _) = world.GetEntity(entityIndex);
            archetype = arch;
            entities = [entityIndex];
        }

        var (series, constants) = InstanceProjection.EnumerateUnits(world, archetype);
        var worker = new InstanceProjectionWorker(
            cached, key, entities, series, constants, _bus, _retrievalFactory,
            _registry, _time, _options.AllowedLatencyTicks, _subscriptionInfo,
            _loggerFactory.CreateLogger<InstanceProjectionWorker>());
        // Start runs synchronously while the caller holds _lock.
        worker.Start();
        return worker;
    }

    private void StopInBackground(InstanceProjectionWorker worker)
    {
        // Fire-and-forget: the task is not awaited and any exception from StopAsync is discarded.
        _ = Task.Run(async () =>
        {
            try { await worker.StopAsync().ConfigureAwait(false); } catch { /* best effort */ }
        });
    }

    /// <summary>
    /// Linear scan over entity indices 0 to EntityCount-1, so the cost grows with world size;
    /// indices come back in ascending order, and the array is empty when no entity has the
    /// archetype.
    /// </summary>
    private static int[] EntitiesOfArchetype(World world, int archetypeId)
    {
        var list = new List<int>();
        for (int entityIndex = 0; entityIndex < world.EntityCount; entityIndex++)
        {
            if (world.GetArchetypeId(entityIndex) == archetypeId) list.Add(entityIndex);
        }
        return list.ToArray();
    }

    // --- introspection ---

    /// <summary>Count of currently-activated full-row keys for (branch, domain).</summary>
    public int CountFor(string branch, string domain)
    {
        // Counts registered keys whether or not they currently have a running worker.
        lock (_lock)
        {
            int n = 0;
            foreach (var k in _entries.Keys)
            {
                if (string.Equals(k.Branch, branch, StringComparison.Ordinal)
                    && string.Equals(k.Domain, domain, StringComparison.Ordinal))
                {
                    n++;
                }
            }
            return n;
        }
    }

    internal int ActiveKeyCount { get { lock (_lock) return _entries.Count; } }
    /// <summary>
    /// Can be lower than ActiveKeyCount while keys wait for their world to be stored or their uri
    /// to appear.
    /// </summary>
    internal int RunningWorkerCount { get { lock (_lock) return _entries.Values.Count(e => e.Worker is not null); } }
    internal int RefCountOf(FullRowWorkerKey key)
    {
        lock (_lock) return _entries.TryGetValue(key, out var e) ? e.RefCount : 0;
    }

    internal InstanceProjectionWorker? WorkerOf(FullRowWorkerKey key)
    {
        lock (_lock) return _entries.TryGetValue(key, out var e) ? e.Worker : null;
    }

    // --- IAsyncDisposable ---

    public async ValueTask DisposeAsync()
    {
        // A second or concurrent call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        // Unsubscribing first means later world events no longer reach the handlers during
        // teardown.
        _worldCacheEvents.WorldStored -= HandleWorldStored;
        _worldCacheEvents.WorldInvalidated -= HandleWorldInvalidated;

        List<InstanceProjectionWorker> snapshot;
        lock (_lock)
        {
            snapshot = _entries.Values.Where(e => e.Worker is not null).Select(e => e.Worker!).ToList();
            // With the entries cleared, later Deactivate calls find no key and do nothing.
            _entries.Clear();
        }
        foreach (var w in snapshot)
        {
            // Unlike the background stops, these are awaited one after another, so disposal
            // finishes only after every snapshot worker has stopped or thrown.
            try { await w.StopAsync().ConfigureAwait(false); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Mutable holder changed in place under _lock, so the handlers can swap Worker without
    /// replacing the dictionary value.
    /// </summary>
    private sealed class Entry
    {
        public int RefCount;
        public InstanceProjectionWorker? Worker;
    }
}
