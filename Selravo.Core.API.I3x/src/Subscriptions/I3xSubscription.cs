using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;

namespace Selravo.Core.API.I3x.Subscriptions
{
    /// <summary>
    /// One i3X sync window: a positive per-subscription sequence number plus the hydrated
    /// updates.
    /// </summary>
    public sealed record I3xSyncBatch<TUpdate>(
        ulong SequenceNumber,
        IReadOnlyList<TUpdate> Updates);

    /// <summary>
    /// Retained batches from a JSON sync read. UpdatesDropped reports batches dropped on
    /// overflow since the previous sync; StreamOpen reports an active SSE stream, in which case
    /// no batches are returned.
    /// </summary>
    public readonly record struct I3xSyncResult<TUpdate>(
        IReadOnlyList<I3xSyncBatch<TUpdate>> Batches,
        bool UpdatesDropped,
        bool StreamOpen = false);

    /// <summary>
    /// The gateway-side half of an i3X stateful subscription. <c>sync</c> is a cursor read:
    /// previously-acknowledged batches trim from the front of the buffer, fresh updates append
    /// up to MaxPendingBatches (dropping the oldest on overflow), and callers get the
    /// surviving batches back. Starting a stream binds a fresh channel instead: buffered updates
    /// flush onto it and new updates bypass the buffer entirely while the stream is open.
    /// <c>TItem</c> is the protocol subscription item type and <c>TUpdate</c> the delivered
    /// update payload.
    /// </summary>
    public sealed class I3xSubscription<TItem, TUpdate>
    {
        private readonly object _lock = new();
        private readonly Queue<I3xSyncBatch<TUpdate>> _pending = new();
        private readonly TimeProvider _clock;
        private readonly int _maxPendingBatches;
        private ulong _lastSequenceNumber;
        private bool _dropped;
        private Channel<TUpdate>? _stream;

        public ConcurrentDictionary<string, TItem> Items { get; } = new();
        public string SubscriptionId { get; }
        public string ClientId { get; }
        public string DisplayName { get; }

        /// <summary>Last consumer activity: created, a JSON sync, or a stream start/stop —
        /// NOT deliveries.</summary>
        public DateTimeOffset LastActivityUtc { get; private set; }
        /// <summary>
        /// Read under the lock so the registry's expiry check sees a consistent binding while
        /// streams start and stop.
        /// </summary>
        public bool IsStreaming { get { lock (_lock) return _stream is not null; } }
        public int PendingBatchCount { get { lock (_lock) return _pending.Count; } }

        internal I3xSubscription(string subscriptionId, string clientId, string displayName,
            TimeProvider clock, int maxPendingBatches)
        {
            SubscriptionId = subscriptionId;
            ClientId = clientId;
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? subscriptionId : displayName;
            _clock = clock;
            _maxPendingBatches = maxPendingBatches;
            LastActivityUtc = clock.GetUtcNow();
        }

        /// <summary>
        /// Called only from consumer actions; Deliver never calls it, so producer traffic alone
        /// cannot keep a subscription alive.
        /// </summary>
        private void Touch() => LastActivityUtc = _clock.GetUtcNow();

        /// <summary>Publish-time fan-out. Updates go to the bound stream (with its
        /// bounded-backpressure policy) or the buffer — never both. Does NOT touch
        /// activity.</summary>
        public void Deliver(IReadOnlyList<TUpdate> updates)
        {
            if (updates.Count == 0) return;
            lock (_lock)
            {
                // Buffer and stream are exclusive: while a channel is bound, nothing is numbered
                // or retained for sync.
                if (_stream is { } stream)
                {
                    // the bounded channel drops the oldest update when its reader falls behind
                    foreach (var update in updates) stream.Writer.TryWrite(update);
                    return;
                }
                // Each Deliver call becomes one batch with one sequence number, whatever its
                // update count.
                Enqueue(updates);
            }
        }

        /// <summary>JSON <c>sync</c> read (answers StreamOpen while a stream is bound). When
        /// <paramref name="freshUpdates"/> is given, it is buffered as a new batch before the
        /// retained batches are returned. Touches activity — this is a consumer read.</summary>
        public I3xSyncResult<TUpdate> Sync(
            long? lastSequenceNumber,
            IReadOnlyList<TUpdate>? freshUpdates = null)
        {
            lock (_lock)
            {
                // Acknowledgement and the drop flag are left untouched while streaming, and
                // activity is not refreshed.
                if (_stream is not null)
                    return new I3xSyncResult<TUpdate>(Array.Empty<I3xSyncBatch<TUpdate>>(), false, StreamOpen: true);
                // Acknowledge runs before the enqueue, so a cursor can never trim the fresh batch
                // added in the same call.
                Acknowledge(lastSequenceNumber);
                if (freshUpdates is { Count: > 0 }) Enqueue(freshUpdates);
                // The drop flag is read and reset together, so each overflow is reported to
                // exactly one sync.
                var dropped = _dropped;
                _dropped = false;
                Touch();
                return new I3xSyncResult<TUpdate>(_pending.ToArray(), dropped);
            }
        }

        /// <summary>SSE stream start: a fresh bounded channel with buffered updates flushed onto
        /// it. Touches activity.</summary>
        public Channel<TUpdate> StartStreaming()
        {
            lock (_lock)
            {
                _stream?.Writer.TryComplete(); // a reconnect replaces the live channel
                // Capacity counts updates, not batches: 3 batches of 500 updates with a cap of
                // 1000 give a channel of 1500.
                var bufferedUpdateCount = _pending.Sum(batch => batch.Updates.Count);
                // Keep the bounded-drop policy for live updates, with room for at least the
                // whole retained backlog so flushing it drops nothing.
                _stream = Channel.CreateBounded<TUpdate>(
                    new BoundedChannelOptions(Math.Max(_maxPendingBatches, bufferedUpdateCount))
                    {
                        FullMode = BoundedChannelFullMode.DropOldest,
                        SingleReader = true,
                        SingleWriter = false
                    });
                foreach (var batch in _pending)
                    foreach (var update in batch.Updates) _stream.Writer.TryWrite(update);
                // Sequence numbers keep climbing after this, so a later sync cursor from before
                // the stream matches nothing buffered.
                _pending.Clear(); // absorbed into the in-flight stream, not re-deliverable
                _dropped = false;
                Touch();
                return _stream;
            }
        }

        /// <summary>Stream end: completes the given channel, but only the channel still bound is
        /// unbound — a stale callback from a replaced stream must not unbind a newer one.</summary>
        public void StopStreaming(Channel<TUpdate> channel)
        {
            lock (_lock)
            {
                // The given channel is completed even when stale, so its own reader always ends.
                channel.Writer.TryComplete();
                if (ReferenceEquals(_stream, channel)) { _stream = null; Touch(); }
            }
        }

        /// <summary>DELETE / registry Clear: completes any in-flight stream.</summary>
        public void StopStreaming()
        {
            lock (_lock)
            {
                if (_stream is null) return;
                _stream.Writer.TryComplete();
                _stream = null;
                Touch();
            }
        }

        private void Acknowledge(long? lastSequenceNumber)
        {
            if (lastSequenceNumber is not { } sequenceNumber) return;
            // -1 acknowledges everything retained, including batches the caller never saw.
            if (sequenceNumber == -1) { _pending.Clear(); return; }
            // A cursor above the highest issued number is ignored, so the buffer stays as it was
            // rather than being emptied.
            if (sequenceNumber < 0 || (ulong)sequenceNumber > _lastSequenceNumber) return; // ahead → nothing, none dropped
            while (_pending.TryPeek(out var batch) && batch.SequenceNumber <= (ulong)sequenceNumber) _pending.Dequeue();
        }

        private void Enqueue(IReadOnlyList<TUpdate> updates)
        {
            // A loop rather than one dequeue keeps the count under the cap even if it was reached
            // by earlier overflow; with a cap of 1000 the 1001st batch evicts batch 1.
            while (_pending.Count >= _maxPendingBatches) { _pending.Dequeue(); _dropped = true; }
            // Numbers start at 1 and are never reused, so 0 is never a live sequence number.
            _pending.Enqueue(new I3xSyncBatch<TUpdate>(++_lastSequenceNumber, updates));
        }
    }
}
