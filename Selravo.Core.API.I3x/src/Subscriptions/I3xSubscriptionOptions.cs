using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Channels;

namespace Selravo.Core.API.I3x.Subscriptions
{
    /// <summary>
    /// Shared stateful-subscription knobs. Buffered delta retention must not grow without
    /// bound when a consumer stops syncing, so the fixed 1000-batch cap drops the oldest on
    /// overflow.
    /// </summary>
    public sealed class I3xSubscriptionOptions
    {
        public static readonly TimeSpan DefaultTtl = TimeSpan.FromSeconds(300);
        public const int DefaultMaxPendingBatches = 1000;
        public const string TtlConfigurationKey = "I3x:SubscriptionTtlSeconds";

        public TimeSpan Ttl { get; init; } = DefaultTtl;
        public int MaxPendingBatches { get; init; } = DefaultMaxPendingBatches;

        /// <summary>Injected so tests drive TTL via FakeTimeProvider instead of sleeping.</summary>
        public TimeProvider Clock { get; init; } = TimeProvider.System;
    }

    /// <summary>
    /// A registry the background reaper sweeps for expired subscriptions.
    /// </summary>
    public interface II3xSubscriptionSweeper
    {
        TimeSpan SweepInterval { get; }
        int EvictExpired();
    }

    /// <summary>
    /// Registry of active i3X stateful subscriptions: create/look up/delete/evict, each with a
    /// bounded per-subscription sync-delta buffer. Protocol-neutral — callers own the item
    /// payload (<c>TItem</c>) and the update payload (<c>TUpdate</c>).
    /// </summary>
    public class I3xSubscriptionRegistry<TItem, TUpdate> : II3xSubscriptionSweeper
    {
        private readonly ConcurrentDictionary<string, I3xSubscription<TItem, TUpdate>> _subscriptions = new();
        private readonly TimeProvider _clock;
        private readonly int _maxPendingBatches;

        public I3xSubscriptionRegistry(I3xSubscriptionOptions? options = null)
        {
            options ??= new I3xSubscriptionOptions();
            // A zero or negative TTL falls back to the 300-second default rather than expiring
            // everything at once.
            Ttl = options.Ttl > TimeSpan.Zero ? options.Ttl : I3xSubscriptionOptions.DefaultTtl;
            // Non-positive caps fall back to 1000, since a zero cap would make Enqueue loop on an
            // empty queue.
            _maxPendingBatches = options.MaxPendingBatches > 0
                ? options.MaxPendingBatches
                : I3xSubscriptionOptions.DefaultMaxPendingBatches;
            _clock = options.Clock;
        }

        public TimeSpan Ttl { get; }
        public int MaxPendingBatches => _maxPendingBatches;
        /// <summary>
        /// The sweep runs at half the TTL, clamped to between 1 and 60 seconds; the default 300 s
        /// TTL gives 60 s, and a 1 s TTL gives 1 s.
        /// </summary>
        public TimeSpan SweepInterval { get {
            var half = TimeSpan.FromTicks(Ttl.Ticks / 2);
            var min = TimeSpan.FromSeconds(1);
            var max = TimeSpan.FromSeconds(60);
            // An idle subscription can outlive its TTL by up to one sweep interval unless it is
            // looked up first.
            return half < min ? min : half > max ? max : half;
        } }

        public int Count => _subscriptions.Count;

        public I3xSubscription<TItem, TUpdate> Create(string clientId, string displayName)
        {
            // Ids are 32 hex characters with no dashes, from a random GUID.
            var subscription = new I3xSubscription<TItem, TUpdate>(Guid.NewGuid().ToString("N"),
                clientId, displayName, _clock, _maxPendingBatches);
            _subscriptions[subscription.SubscriptionId] = subscription;
            return subscription;
        }

        /// <summary>Null when the subscription id is unknown, belongs to a different client, or
        /// has expired (expired entries are evicted on access).</summary>
        public I3xSubscription<TItem, TUpdate>? TryGet(string subscriptionId, string clientId)
        {
            if (!_subscriptions.TryGetValue(subscriptionId, out var subscription)) return null;
            // A wrong client gets null exactly like an unknown id, so foreign ids cannot be told
            // apart from missing ones.
            if (!string.Equals(subscription.ClientId, clientId, StringComparison.Ordinal)) return null;
            // Expiry is checked on access as well as by the reaper, so a lookup never returns an
            // expired entry.
            if (IsExpired(subscription)) { Remove(subscription); return null; }
            return subscription;
        }

        public bool TryDelete(string subscriptionId, string clientId)
        {
            // Deleting goes through TryGet, so a stale subscription counts as already gone and
            // returns false.
            var subscription = TryGet(subscriptionId, clientId);
            return subscription is not null && Remove(subscription);
        }

        public IEnumerable<I3xSubscription<TItem, TUpdate>> Active()
        {
            // Expired entries are skipped but not removed here; removal is left to lookup and the
            // reaper.
            foreach (var subscription in _subscriptions.Values)
                if (!IsExpired(subscription)) yield return subscription;
        }

        /// <summary>The background reaper's tick.</summary>
        public int EvictExpired()
        {
            var evicted = 0;
            foreach (var subscription in _subscriptions.Values)
                if (IsExpired(subscription) && Remove(subscription)) evicted++;
            return evicted;
        }

        /// <summary>Drop all subscriptions, completing any in-flight streams.</summary>
        public void Clear()
        {
            // Remove returns false if another caller took the entry first, so concurrent eviction
            // does no harm.
            foreach (var subscription in _subscriptions.Values) Remove(subscription);
        }

        // an open SSE stream keeps its subscription alive however long it stays open — TTL
        // measures consumer inactivity, and delivery into a live stream is a producer action
        private bool IsExpired(I3xSubscription<TItem, TUpdate> subscription) =>
            !subscription.IsStreaming && _clock.GetUtcNow() - subscription.LastActivityUtc > Ttl;

        private bool Remove(I3xSubscription<TItem, TUpdate> subscription)
        {
            // Removing by key and value together means a newer entry stored under the same id is
            // never removed by mistake.
            if (!_subscriptions.TryRemove(new KeyValuePair<string, I3xSubscription<TItem, TUpdate>>(
                    subscription.SubscriptionId, subscription))) return false;
            // The stream is stopped only after removal succeeds, so each subscription is completed
            // once by whoever won the removal.
            subscription.StopStreaming(); // eviction/clear complete any in-flight stream
            return true;
        }
    }
}
