using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Services;

/// <summary>
/// Reference-counts client subscriptions into per-source unions. Populated by the UI client
/// hub's subscribe / unsubscribe / disconnect paths; the snapshot loop reads the subscribed
/// tags from this registry via <see cref="GetForSource"/>.
///
/// <para>
/// A single concurrent map: source id → set of <c>(ConnectionId, ItemReference)</c> pairs,
/// held as the per-source keys of a ConcurrentDictionary (a thread-safe member set, the
/// value byte unused). Keeping intent per connection is what makes disconnect cleanup
/// correct: when a connection drops, only that connection's keys leave its source's set, so
/// another viewer who also asked for the same tag stays subscribed.
/// </para>
/// </summary>
internal sealed class SubscriptionRegistry(SourceMetricsTracker? metrics = null)
{
    private readonly SourceMetricsTracker? _metrics = metrics;

    private readonly ConcurrentDictionary<string, ConcurrentDictionary<(string Connection, ItemReference Item), byte>> _bySource
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers that <paramref name="connectionId"/> wants live values for <paramref name="item"/>.
    /// Idempotent: re-registering the same pair is a no-op. The update is atomic on the
    /// per-source map, so a concurrent <see cref="GetForSource"/> always observes either the
    /// pair present or fully absent.
    /// </summary>
    public void Add(string connectionId, ItemReference item)
    {
        // Adding to the per-source set is idempotent; a repeated pair is ignored by TryAdd but
        // still republishes the gauge.
        _bySource.GetOrAdd(item.Id, _ => new ConcurrentDictionary<(string, ItemReference), byte>())
            .TryAdd((connectionId, item), 0);

        Publish(item.Id);
    }

    /// <summary>
    /// Drops the (connection, item) intent. Tolerates absence: an unsubscribe arriving for a
    /// pair that was never added (or already disconnected away) is a no-op.
    /// </summary>
    public void Remove(string connectionId, ItemReference item)
    {
        // The per-source map is never removed, even when it empties, so later counts read 0 from
        // an empty set instead of a missing one.
        if (_bySource.TryGetValue(item.Id, out ConcurrentDictionary<(string Connection, ItemReference Item), byte>? pairs))
        {
            pairs.TryRemove((connectionId, item), out _);
            Publish(item.Id);
        }
    }

    /// <summary>
    /// The number of distinct tags a source is subscribed to across all connections (the
    /// live-subscriptions series). Zero when the source has no subscription map.
    /// </summary>
    public int CountTags(string sourceId)
        => _bySource.TryGetValue(sourceId, out ConcurrentDictionary<(string Connection, ItemReference Item), byte>? pairs)
            ? pairs.Keys.Select(k => k.Item).Distinct().Count()
            : 0;

    /// <summary>Reconciles the live-subscription gauge for one source after a change.</summary>
    private void Publish(string sourceId)
        => _metrics?.PublishLiveSubscriptions(sourceId, CountTags(sourceId));

    /// <summary>
    /// Source ids some connection is currently subscribed against. Sources with no remaining
    /// pairs for that connection are excluded.
    /// </summary>
    public IReadOnlyList<string> GetSourcesForConnection(string connectionId)
        => _bySource
            .Where(kv => kv.Value.Keys.Any(k => k.Connection == connectionId))
            .Select(kv => kv.Key)
            .ToList();

    /// <summary>
    /// Removes every (source, connection) intent entry for the given connection, so a dropped
    /// browser cannot leave its intent dangling.
    /// </summary>
    public void RemoveConnection(string connectionId)
    {
        foreach (KeyValuePair<string, ConcurrentDictionary<(string Connection, ItemReference Item), byte>> entry in _bySource)
        {
            bool removedAny = false;
            // ToList snapshots the keys before removing them, so the removal does not run against
            // a live enumeration of the set.
            foreach ((string Connection, ItemReference Item) key in entry.Value.Keys.Where(k => k.Connection == connectionId).ToList())
            {
                removedAny |= entry.Value.TryRemove(key, out _);
            }

            // The gauge is republished only for sources this connection actually touched, which
            // avoids reconciling every source on each disconnect.
            if (removedAny)
            {
                Publish(entry.Key);
            }
        }
    }

    /// <summary>
    /// Subscribed (connection, tag) pairs for the given source, materialized from a snapshot of
    /// the concurrent pair set without locking. Returns an empty list when the source has no
    /// subscribers.
    /// </summary>
    public IReadOnlyList<(string ConnectionId, ItemReference Item)> GetForSource(string sourceId)
        => _bySource.TryGetValue(sourceId, out ConcurrentDictionary<(string Connection, ItemReference Item), byte>? pairs)
            ? [.. pairs.Keys]
            : [];
}
