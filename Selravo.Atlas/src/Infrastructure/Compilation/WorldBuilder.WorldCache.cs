using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Presentation.Hubs;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Builds World instances by executing compilation in a rich context
/// </summary>
public static partial class WorldBuilder
{
    private readonly partial record struct FunctionTarget;
}

/// <summary>
/// Per-(branch, domain) registry of compiled Worlds. Lookup is by the
/// <c>branch:domain</c> key. Entries for different branches never collide —
/// switching branches doesn't invalidate other branches' caches automatically;
/// call <see cref="Invalidate"/> or <see cref="InvalidateBranch"/> when a change
/// should evict.
/// </summary>
public class WorldCache : IWorldCache
{
    /// <summary>The shared event surface — fans out store + invalidation.</summary>
    private readonly IWorldCacheEvents _events;

    /// <summary>
    /// Keyed by <c>branch:domain</c>.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, CachedWorld> _cache = new();

    /// <summary>Builds the cache over the shared event surface.</summary>
    public WorldCache(IWorldCacheEvents events)
    {
        _events = events;
    }

    /// <inheritdoc />
    public CachedWorld Get(string branch, string domain)
    {
        // Returns null when nothing is stored for the pair, so callers must test for it.
        return _cache.TryGetValue(MakeKey(branch, domain), out var cached) ? cached : null;
    }

    /// <inheritdoc />
    public void Store(CachedWorld cached)
    {
        var key = MakeKey(cached.Branch, cached.Domain);
        // Replacing an existing world disposes the previous one once it is no
        // longer in the dictionary. The supersede publishes no WorldInvalidated
        // of its own; only WorldStored is raised below.
        CachedWorld previous;
        while (true)
        {
            // The swap only succeeds against the entry just read, so the entry this call
            // replaces is the one it disposes.
            if (_cache.TryGetValue(key, out previous))
            {
                if (_cache.TryUpdate(key, cached, previous)) break;
            }
            else if (_cache.TryAdd(key, cached))
            {
                previous = null;
                break;
            }
        }
        previous?.Dispose();
        // Raised after the dictionary holds the new world, so a subscriber that calls Get from its
        // handler already sees the new world.
        _events.OnStored(cached);
    }

    /// <inheritdoc />
    public bool Invalidate(string branch, string domain)
    {
        if (_cache.TryRemove(MakeKey(branch, domain), out var removed))
        {
            // Only the caller whose TryRemove succeeded disposes and raises the event, so two
            // concurrent calls for one key give a single Dispose and a single WorldInvalidated.
            removed.Dispose();
            _events.OnInvalidated(branch, domain);
            return true;
        }
        return false;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> InvalidateBranch(string branch)
    {
        // List the domains held for this branch before removing them — removal
        // inside the per-entry Invalidate call re-enters TryRemove and mutates
        // the underlying dictionary mid-iteration.
        var domains = _cache.Values
            .Where(c => string.Equals(c.Branch, branch, StringComparison.Ordinal))
            .Select(c => c.Domain)
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
        // Invalidate runs once per domain from the snapshot. A domain already removed by a
        // concurrent call returns false and is left out, so the result lists only the domains this
        // call actually evicted, in ordinal order.
        return domains.Where(d => Invalidate(branch, d)).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<(string Branch, string Domain, DateTime CompiledAt)> List()
    {
        // The snapshot is sorted by branch, then domain, ordinal, so repeated calls over the same
        // contents list in the same order.
        return _cache.Values
            .Select(c => (c.Branch, c.Domain, c.CompiledAt))
            .OrderBy(c => c.Branch, StringComparer.Ordinal)
            .ThenBy(c => c.Domain, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The key is not escaped. A branch containing ':' can collide with another pair, e.g. ("a:b",
    /// "c") and ("a", "b:c") both map to "a:b:c".
    /// </summary>
    private static string MakeKey(string branch, string domain) => $"{branch}:{domain}";
}

/// <summary>
/// Shared <see cref="IWorldCacheEvents"/> implementation — every registered
/// subscriber is invoked in turn, and one subscriber's exception can't leak to
/// the others or back into <see cref="WorldCache"/>.
/// </summary>
public sealed class WorldCacheEvents : IWorldCacheEvents
{
    private readonly ILogger<WorldCacheEvents> _log;

    /// <summary>Builds the event hub.</summary>
    public WorldCacheEvents(ILogger<WorldCacheEvents> log)
    {
        _log = log;
    }

    /// <inheritdoc />
    public event Action<WorldStored> WorldStored;

    /// <inheritdoc />
    public event Action<WorldInvalidated> WorldInvalidated;

    /// <inheritdoc />
    public void OnStored(CachedWorld cached)
        => Fan(WorldStored, new WorldStored(cached));

    /// <inheritdoc />
    public void OnInvalidated(string branch, string domain)
        => Fan(WorldInvalidated, new WorldInvalidated(branch, domain));

    private void Fan<T>(Action<T> handler, T evt)
    {
        // An event with no subscribers is null, and raising it is a no-op.
        if (handler == null) return;
        // GetInvocationList copies the subscribers as they stood when the event was read. Handlers
        // added or removed during the fan-out don't change this pass.
        foreach (Action<T> callback in handler.GetInvocationList())
        {
            // Handlers run synchronously on the thread that changed the cache, so a slow handler
            // delays the Store or Invalidate that raised the event.
            try { callback(evt); }
            catch (Exception ex)
            {
                // IWorldCacheEvents's contract is that the compile / invalidate
                // path never fails because a consumer did — isolate each
                // subscriber so one broken projection or connector can't leak
                // into the others or back into the cache mutation. Log and
                // continue.
                _log.LogError(ex, "World cache events handler threw for {EventType}; continuing fan-out.",
                    typeof(T).Name);
            }
        }
    }
}

/// <summary>
/// Number of runtime world consumers for a single world, by origin surface,
/// so the caller can tell at a glance whether a world is live (consumers
/// attached) or purely offline (nothing is hearing it).
///
/// <para>This is deliberately a snapshot.</para>
/// </summary>
/// <param name="Projections">Projection consumers for this (branch, domain).</param>
/// <param name="ConnectorSubscriptions">Connector subscription consumers for
/// this (branch, domain).</param>
public readonly record struct WorldConsumers(
    int Projections,
    int ConnectorSubscriptions)
{
    /// <summary>Zero-count consumers.</summary>
    public static WorldConsumers None => new(0, 0);

    /// <summary>Total number of consumers across every origin surface.</summary>
    public int Total => Projections + ConnectorSubscriptions;

    /// <summary>True when at least one consumer is hearing this world — a
    /// live world.</summary>
    public bool Any => Total > 0;
}

/// <summary>
/// Adapter over the two runtime-side consumer counters. Holds
/// <see cref="InstanceProjectionReactor"/> and
/// <see cref="ConnectorSubscriptionOrchestrator"/> as optional dependencies —
/// either may be null on hosts that don't run projections / connectors.
/// (branch, domain) → (projections, connectors).
/// </summary>
public sealed class WorldConsumerCounts : IWorldConsumerCounts
{
    private readonly InstanceProjectionReactor _projections;
    private readonly ConnectorSubscriptionOrchestrator _connectors;

    /// <summary>Builds the adapter; either collaborator may be null on hosts
    /// that don't run projections / connectors.</summary>
    public WorldConsumerCounts(
        InstanceProjectionReactor projections = null,
        ConnectorSubscriptionOrchestrator connectors = null)
    {
        _projections = projections;
        _connectors = connectors;
    }

    /// <summary>
    /// Live consumer count per origin surface.
    /// </summary>
    public WorldConsumers For(string branch, string domain)
        => new(
            Projections: _projections?.CountFor(branch, domain) ?? 0,
            ConnectorSubscriptions: _connectors?.CountFor(branch, domain) ?? 0);
}
