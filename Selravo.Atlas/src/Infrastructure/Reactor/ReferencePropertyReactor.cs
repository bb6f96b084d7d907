using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.QueryEngine.Reactor;
using Selravo.Atlas.Shared.Subscriptions;
using Selravo.Atlas.Infrastructure.Compilation;

namespace Selravo.Atlas.Infrastructure.Reactor;

/// <summary>
/// Subscribes to <see cref="IWorldCacheEvents"/> and spins up one
/// <see cref="ReferenceForwarder"/> per declared reference property per World.
///
/// On a <see cref="WorldInvalidated"/>:
///   - Stop the running forwarders for that World.
///
/// On a <see cref="WorldStored"/>:
///   - Start fresh forwarders if the new World has a non-empty <see cref="ReferenceRouting"/>.
///   - If forwarders for this World already existed (a re-compile Stored event), stop the old set.
///
/// The reactor is a host-level singleton; it lives for the AppHost's lifetime.
/// </summary>
public sealed class ReferencePropertyReactor : IAsyncDisposable
{
    private readonly IWorldCache _worldCache;
    private readonly IWorldCacheEvents _worldCacheEvents;
    private readonly IPropertyChangeBus _bus;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ReferencePropertyReactor> _log;
    private int _disposed;

    /// <summary>
    /// Keyed by branch and domain. A value is only ever replaced or removed as a whole list, never
    /// mutated, so GetRunningForwarders can hand it out as a snapshot.
    /// </summary>
    private readonly ConcurrentDictionary<(string Branch, string Domain), IReadOnlyList<ReferenceForwarder>> _runningByWorld = new();

    public ReferencePropertyReactor(
        IWorldCache worldCache,
        IWorldCacheEvents worldCacheEvents,
        IPropertyChangeBus bus,
        ILoggerFactory loggerFactory)
    {
        _worldCache = worldCache;
        _worldCacheEvents = worldCacheEvents;
        _bus = bus;
        _loggerFactory = loggerFactory;
        _log = loggerFactory.CreateLogger<ReferencePropertyReactor>();

        // Subscribe before scanning the cache below, so a World stored during construction reaches
        // the handler rather than falling between the scan and the subscription.
        _worldCacheEvents.WorldStored += HandleWorldStored;
        _worldCacheEvents.WorldInvalidated += HandleWorldInvalidated;

        // Pick up Worlds that were compiled before the reactor was wired (defensive — normal
        // boot wires the reactor before the compile service runs).
        foreach (var (branch, domain, _) in _worldCache.List())
        {
            // List and Get are separate calls, so a World can be invalidated in between; the null
            // check skips it.
            var w = _worldCache.Get(branch, domain);
            if (w is null) continue;
            _runningByWorld[(w.Branch, w.Domain)] = StartForwardersForWorld(w);
        }
    }

    /// <summary>Snapshot of running forwarders for the specified World. Empty when none.</summary>
    public IReadOnlyList<ReferenceForwarder> GetRunningForwarders(string branch, string domain)
    {
        if (!_runningByWorld.TryGetValue((branch, domain), out var forwarders))
            return Array.Empty<ReferenceForwarder>();
        return forwarders;
    }

    private void HandleWorldStored(WorldStored evt)
    {
        // Replace forwarders for this World: stop the old set off-thread so we don't block the
        // compile service.
        IReadOnlyList<ReferenceForwarder> newForwarders;
        try
        {
            // Start the new set before touching the map. If that throws, the old forwarders keep
            // running and stay registered.
            newForwarders = StartForwardersForWorld(evt.Cached);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "ReferencePropertyReactor: failed to start forwarders for World {Branch}/{Domain}; alias properties will not stream live for this World until the next recompile.",
                evt.Cached.Branch, evt.Cached.Domain);
            return;
        }

        var key = (evt.Cached.Branch, evt.Cached.Domain);
        _runningByWorld.TryGetValue(key, out var old);
        // Swap first and stop the old set afterwards, so readers never see an empty list for a
        // World that is being recompiled.
        _runningByWorld[key] = newForwarders;

        if (old is { Count: > 0 })
            _ = Task.Run(() => StopForwardersAsync(old));
    }

    private void HandleWorldInvalidated(WorldInvalidated evt)
    {
        // A World with no routing is stored as an empty list. The Count check avoids queueing a
        // task that has nothing to stop.
        if (_runningByWorld.TryRemove((evt.Branch, evt.Domain), out var forwarders) && forwarders.Count > 0)
            _ = Task.Run(() => StopForwardersAsync(forwarders));
    }

    private IReadOnlyList<ReferenceForwarder> StartForwardersForWorld(CachedWorld cached)
    {
        var world = cached.World;
        // A missing routing, a null routing or zero referenced components all yield the shared
        // empty array. No forwarder is created in these cases.
        if (!world.TryGetReferenceRouting(out var routing) || routing is null || routing.ReferencedComponents.Count == 0)
            return Array.Empty<ReferenceForwarder>();

        var list = new List<ReferenceForwarder>(routing.ReferencedComponents.Count);
        var forwarderLogger = _loggerFactory.CreateLogger<ReferenceForwarder>();
        foreach (var pIdx in routing.ReferencedComponents)
        {
            var forwarder = new ReferenceForwarder(world, pIdx, _bus, forwarderLogger);
            forwarder.Start();
            list.Add(forwarder);
        }
        _log.LogInformation(
            "ReferencePropertyReactor: started {Count} reference forwarder(s) for World {Branch}/{Domain}.",
            list.Count, cached.Branch, cached.Domain);
        return list;
    }

    private static async Task StopForwardersAsync(IReadOnlyList<ReferenceForwarder> forwarders)
    {
        foreach (var f in forwarders)
        {
            // Each forwarder is stopped on its own. One that fails does not stop the rest of the
            // list from being stopped.
            try { await f.StopAsync().ConfigureAwait(false); }
            catch { /* forwarders' own logger surfaces this */ }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Idempotent dispose: a second call would unwind already-disposed pipelines below.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        // Unhook the handlers before stopping anything, so no new set can be added to the map
        // while the existing ones are being stopped.
        _worldCacheEvents.WorldStored -= HandleWorldStored;
        _worldCacheEvents.WorldInvalidated -= HandleWorldInvalidated;

        foreach (var forwarders in _runningByWorld.Values)
        {
            await StopForwardersAsync(forwarders).ConfigureAwait(false);
        }
        _runningByWorld.Clear();
    }
}
