using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selravo.Atlas.Shared.Subscriptions;

namespace Selravo.Atlas.QueryEngine.Subscriptions;

/// <summary>
/// Default <see cref="IPropertyChangeBus"/> implementation. Thread-safe,
/// process-local, no durability. Fan-out is non-blocking on
/// <c>Subscriber.Writer</c>; per-entity watermark monotonicity and
/// logical-time arbitration are enforced inside <see cref="Publish"/>.
/// </summary>
public sealed class PropertyChangeBus : IPropertyChangeBus
{
    /// <summary>
    /// Capacity of a subscriber channel created with
    /// <see cref="SubscriberMode.BoundedDropOldest"/>.
    /// </summary>
    private const int DefaultBoundedCapacity = 1024;

    private readonly ILogger<PropertyChangeBus> _logger;
    private readonly ConcurrentDictionary<int, HubState> _hubs = new();

    /// <summary>
    /// Per-minute count of late drops per component, so a high-rate write path
    /// that still attempts late writes does not blow up the log stream. The
    /// first drop of a component in a given minute produces one warning log
    /// line; later drops in that minute are only counted.
    /// </summary>
    private readonly ConcurrentDictionary<(int ComponentId, long MinuteBucket), long> _lateDropAggregator = new();

    public PropertyChangeBus(ILogger<PropertyChangeBus>? logger = null)
    {
        _logger = logger ?? NullLogger<PropertyChangeBus>.Instance;
    }

    // ─── IPropertyChangeBus ──────────────────────────────────────────

    /// <inheritdoc />
    public void Publish(PropertyChangeEvent evt)
    {
        ArgumentNullException.ThrowIfNull(evt);

        // Hubs and per-entity state are created lazily on first publish, so publishing with no
        // subscribers still records watermark and generation state.
        var hub = _hubs.GetOrAdd(evt.ComponentId, static _ => new HubState());
        var state = hub.EntityStates.GetOrAdd(evt.EntityId, static _ => new EntityHubState());

        // Step 1 — generation check / reset (before the watermark CAS, so the
        // new-generation event's own timestamp seeds the fresh watermark).
        if (evt.WorldGeneration != 0L)
        {
            // Generation zero skips this block entirely, so such events are never dropped as stale
            // and never reset state.
            while (true)
            {
                var tracked = Interlocked.Read(ref state.Generation);
                if (evt.WorldGeneration < tracked)
                {
                    _logger.LogDebug(
                        "Stale-generation event dropped on componentId={ComponentId} entityId={EntityId}: event generation {EventGeneration} < tracked generation {TrackedGeneration}",
                        evt.ComponentId, evt.EntityId, evt.WorldGeneration, tracked);
                    return;
                }

                if (evt.WorldGeneration == tracked)
                {
                    break;
                }

                // Atomically advance Generation and reset per-entity
                // watermark + kind + last value-emit time so the
                // next Publish sees a fresh baseline.
                var observed = Interlocked.CompareExchange(ref state.Generation, evt.WorldGeneration, tracked);
                // Lost the race to another publisher; loop to re-read and compare against the
                // newer generation, which may now make this event stale.
                if (observed != tracked)
                {
                    continue; // another Publish advanced the generation; re-read
                }

                // Reset happens only on the thread that won the generation CAS, so a baseline is
                // cleared at most once per generation advance.
                Interlocked.Exchange(ref state.LastWatermarkT, long.MinValue);
                Interlocked.Exchange(ref state.LastValueEmitT, long.MinValue);
                Interlocked.Exchange(ref state.LastEventKind, (int)EventKind.None);
                break;
            }
        }

        // Step 2 — In-gen arbitration (logical-time late-drop; watermark
        // monotonicity).
        bool valueSubsumed;
        while (true)
        {
            var prevWatermark = Interlocked.Read(ref state.LastWatermarkT);

            // Equal timestamps are admitted; only strictly earlier events are dropped, so a
            // watermark at T may be followed by a value at T.
            if (evt.Timestamp < prevWatermark)
            {
                // Logical-time late-drop: strictly before the latest emitted
                // T. A PropertyValueChanged that arrives here is dominated by
                // the already-emitted state; silent drop + one line of
                // aggregated diagnostic.
                if (evt is PropertyValueChanged)
                {
                    Interlocked.Increment(ref state.LateDropCount);
                    // Counter increments per event while logging is rate-limited per component per
                    // minute, so the counter stays exact even when logs are thinned.
                    AccountLateDrop(evt.ComponentId, evt.EntityId, evt.Timestamp, prevWatermark);
                    return;
                }

                // PropertyWatermarkAdvanced that would regress monotonicity:
                // publisher bug. Emit one diagnostic and drop — do not fall
                // through to advance the watermark backward.
                Interlocked.Increment(ref state.WatermarkRegressionCount);
                _logger.LogWarning(
                    "Watermark regression rejected on componentId={ComponentId} entityId={EntityId}: incoming T={IncomingT} < lastWatermarkT={LastWatermarkT}",
                    evt.ComponentId, evt.EntityId, evt.Timestamp, prevWatermark);
                return;
            }

            // T >= prev. Attempt the CAS advance; retry if another writer
            // advanced in the meantime (re-read prev and re-check).
            var observed = Interlocked.CompareExchange(ref state.LastWatermarkT, evt.Timestamp, prevWatermark);
            // Another publisher moved the watermark; retry so the late-drop check runs against the
            // newer value rather than a stale read.
            if (observed != prevWatermark)
            {
                continue;
            }

            // T admitted. A watermark that directly follows another watermark
            // is suppressed; a value change records its kind and emit time.
            valueSubsumed = false;

            if (evt is PropertyWatermarkAdvanced)
            {
                // Exchange returns the kind before this event, so two consecutive watermarks, with
                // no value between, suppress the second from fan-out.
                var previousKind = Interlocked.Exchange(ref state.LastEventKind, (int)EventKind.Watermark);
                valueSubsumed = previousKind == (int)EventKind.Watermark;
            }
            else
            {
                Interlocked.Exchange(ref state.LastEventKind, (int)EventKind.Value);
                Interlocked.Exchange(ref state.LastValueEmitT, evt.Timestamp);
            }

            break;
        }

        // A suppressed watermark still advanced LastWatermarkT above, so later events earlier than
        // it are dropped even though subscribers never saw it.
        if (valueSubsumed)
        {
            return;
        }

        // Step 3 — take a snapshot of the subscriber list, release the lock,
        // then walk the snapshot. Fan-out writes must not block Publish on a
        // subscriber-list update.
        Subscriber[] snapshot;
        // The array is replaced, never mutated, under the write lock, so a reference read here
        // stays a consistent snapshot after release.
        hub.Lock.EnterReadLock();
        try
        {
            snapshot = hub.Subscribers;
        }
        finally
        {
            hub.Lock.ExitReadLock();
        }

        foreach (var subscriber in snapshot)
        {
            // A filtered subscriber only receives its own entity; unfiltered subscribers see every
            // entity of the component.
            if (subscriber.EntityIdFilter is { } expected && expected != evt.EntityId)
            {
                continue;
            }
            // TryWrite never blocks: unbounded channels always accept, bounded ones evict the
            // oldest item, and a completed writer just returns false.
            _ = subscriber.Writer.TryWrite(evt);
        }
    }

    /// <inheritdoc />
    public IPropertyChangeSubscription Subscribe(
        int componentId,
        int? entityIdFilter = null,
        SubscriberMode mode = SubscriberMode.Unbounded)
    {
        // Bounded mode can evict events, so it is only allowed per entity; cross-entity
        // subscribers must use the unbounded channel.
        if (mode == SubscriberMode.BoundedDropOldest && entityIdFilter is null)
        {
            throw new ArgumentException(
                "BoundedDropOldest subscribers must specify an entityIdFilter. " +
                "Cross-entity bounded subscribers would silently drop cascading events; use Unbounded for reactor-owned subscriptions.",
                nameof(mode));
        }

        Channel<PropertyChangeEvent> channel = mode switch
        {
            SubscriberMode.Unbounded => Channel.CreateUnbounded<PropertyChangeEvent>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
            }),
            SubscriberMode.BoundedDropOldest => Channel.CreateBounded<PropertyChangeEvent>(new BoundedChannelOptions(DefaultBoundedCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.DropOldest,
                AllowSynchronousContinuations = false,
            }),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown SubscriberMode."),
        };

        var hub = _hubs.GetOrAdd(componentId, static _ => new HubState());
        var subscriber = new Subscriber(channel.Writer, channel.Reader, entityIdFilter);

        hub.Lock.EnterWriteLock();
        try
        {
            var current = hub.Subscribers;
            // Copy-on-write append keeps any snapshot already taken by Publish unchanged.
            var extended = new Subscriber[current.Length + 1];
            Array.Copy(current, extended, current.Length);
            extended[current.Length] = subscriber;
            hub.Subscribers = extended;
        }
        finally
        {
            hub.Lock.ExitWriteLock();
        }

        // Disposal removes this exact subscriber instance, matched by reference in
        // RemoveSubscriber.
        return new Subscription(this, componentId, subscriber);
    }

    /// <inheritdoc />
    public PropertyChangeDiagnostics GetDiagnostics(int entityId, int componentId)
    {
        // An unknown component yields zeroed diagnostics with no subscribers rather than throwing,
        // and does not create a hub.
        if (!_hubs.TryGetValue(componentId, out var hub))
        {
            return Empty(entityId, componentId);
        }
        // Subscriber count and pending depth are component-wide, not per entity, and are read
        // without the lock, so they may lag a concurrent subscribe.
        var subscriberCount = hub.Subscribers.Length;
        var pending = ComputePendingDepth(hub);
        if (!hub.EntityStates.TryGetValue(entityId, out var state))
        {
            return new PropertyChangeDiagnostics(
                entityId, componentId,
                LastWatermarkT: long.MinValue,
                LastValueEmitT: long.MinValue,
                PendingDepth: pending,
                SubscriberCount: subscriberCount,
                LateDropCount: 0L,
                WatermarkRegressionCount: 0L,
                WorkerExceptionCount: 0L,
                WorldGeneration: 0L);
        }
        return Snapshot(entityId, componentId, state, subscriberCount, pending);
    }

    /// <inheritdoc />
    public IEnumerable<PropertyChangeDiagnostics> GetAllDiagnostics()
    {
        // Iterates live concurrent dictionaries lazily; entries added during enumeration may or
        // may not appear.
        foreach (var (componentId, hub) in _hubs)
        {
            var subscriberCount = hub.Subscribers.Length;
            var pending = ComputePendingDepth(hub);
            foreach (var (entityId, state) in hub.EntityStates)
            {
                yield return Snapshot(entityId, componentId, state, subscriberCount, pending);
            }
        }
    }

    /// <inheritdoc />
    public void ResetWatermark(int entityId, int componentId)
    {
        // Missing hub or entity state is a no-op; Generation and the drop counters are left
        // untouched by a reset.
        if (!_hubs.TryGetValue(componentId, out var hub))
        {
            return;
        }
        if (!hub.EntityStates.TryGetValue(entityId, out var state))
        {
            return;
        }
        Interlocked.Exchange(ref state.LastWatermarkT, long.MinValue);
        Interlocked.Exchange(ref state.LastValueEmitT, long.MinValue);
        Interlocked.Exchange(ref state.LastEventKind, (int)EventKind.None);
    }

    // ─── Internals ───────────────────────────────────────────────────

    private static PropertyChangeDiagnostics Snapshot(int entityId, int componentId, EntityHubState state, int subscriberCount, int pendingDepth)
    {
        return new PropertyChangeDiagnostics(
            EntityId: entityId,
            ComponentId: componentId,
            LastWatermarkT: Interlocked.Read(ref state.LastWatermarkT),
            LastValueEmitT: Interlocked.Read(ref state.LastValueEmitT),
            PendingDepth: pendingDepth,
            SubscriberCount: subscriberCount,
            LateDropCount: Interlocked.Read(ref state.LateDropCount),
            WatermarkRegressionCount: Interlocked.Read(ref state.WatermarkRegressionCount),
            WorkerExceptionCount: Interlocked.Read(ref state.WorkerExceptionCount),
            WorldGeneration: Interlocked.Read(ref state.Generation));
    }

    private static PropertyChangeDiagnostics Empty(int entityId, int componentId)
    {
        return new PropertyChangeDiagnostics(entityId, componentId, long.MinValue, long.MinValue, 0, 0, 0, 0, 0, 0);
    }

    /// <summary>
    /// Sums <see cref="ChannelReader{T}.Count"/> across a hub's subscribers
    /// whose readers report <see cref="ChannelReader{T}.CanCount"/>.
    /// </summary>
    private static int ComputePendingDepth(HubState hub)
    {
        var total = 0;
        foreach (var subscriber in hub.Subscribers)
        {
            var reader = subscriber.Reader;
            if (reader.CanCount)
            {
                // Counts from different readers are taken at different moments, so the total is
                // approximate under concurrent traffic.
                total += reader.Count;
            }
        }
        return total;
    }

    private void AccountLateDrop(int componentId, int entityId, long eventT, long watermarkAtArrival)
    {
        _logger.LogDebug(
            "Late event dropped on componentId={ComponentId} entityId={EntityId}: eventT={EventT} < lastWatermarkT={WatermarkT}",
            componentId, entityId, eventT, watermarkAtArrival);

        // Aggregate per-minute so a storm of late writes (a buggy producer
        // replaying stale timestamps) does not blow up the log stream.
        var nowMinuteBucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60L;
        var key = (componentId, nowMinuteBucket);
        var total = _lateDropAggregator.AddOrUpdate(key, 1L, (_, current) => current + 1L);

        // First-in-minute: emit the warning carrying the first event's stats;
        // subsequent drops in the same minute only contribute to the
        // Debug-level log (already emitted above). The per-entity counter is
        // still reported on Snapshot so caller-visible diagnostics stay
        // accurate; this is purely log-volume mitigation.
        if (total == 1L)
        {
            foreach (var staleKey in _lateDropAggregator.Keys)
            {
                if (staleKey.MinuteBucket < nowMinuteBucket)
                {
                    _lateDropAggregator.TryRemove(staleKey, out _);
                }
            }
            _logger.LogWarning(
                "Late events dropped on componentId={ComponentId} starting at minute bucket {MinuteBucket}; see Debug logs for per-event detail. First drop: entityId={EntityId} eventT={EventT} watermarkAtArrival={WatermarkAtArrival}",
                componentId, nowMinuteBucket, entityId, eventT, watermarkAtArrival);
        }
    }

    internal void RemoveSubscriber(int componentId, Subscriber subscriber)
    {
        if (!_hubs.TryGetValue(componentId, out var hub))
        {
            return;
        }

        hub.Lock.EnterWriteLock();
        try
        {
            var current = hub.Subscribers;
            var index = Array.IndexOf(current, subscriber);
            if (index < 0)
            {
                return;
            }

            // Removing the last subscriber reuses the shared empty array instead of allocating a
            // zero-length one.
            if (current.Length == 1)
            {
                hub.Subscribers = Array.Empty<Subscriber>();
                return;
            }

            var replacement = new Subscriber[current.Length - 1];
            // Two copies splice out the index, e.g. removing index 1 of 4 copies element 0 then
            // elements 2 and 3 into positions 1 and 2.
            if (index > 0)
            {
                Array.Copy(current, 0, replacement, 0, index);
            }
            if (index < current.Length - 1)
            {
                Array.Copy(current, index + 1, replacement, index, current.Length - 1 - index);
            }

            hub.Subscribers = replacement;
        }
        finally
        {
            hub.Lock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Creates hub and entity state if absent so a worker failure is recorded even for an entity
    /// that never published.
    /// </summary>
    internal void IncrementWorkerExceptionCount(int entityId, int componentId)
    {
        var hub = _hubs.GetOrAdd(componentId, static _ => new HubState());
        var state = hub.EntityStates.GetOrAdd(entityId, static _ => new EntityHubState());
        Interlocked.Increment(ref state.WorkerExceptionCount);
    }

    private sealed class HubState
    {
        public Subscriber[] Subscribers = Array.Empty<Subscriber>();
        /// <summary>
        /// NoRecursion makes re-entering the lock on the same thread throw rather than deadlock.
        /// </summary>
        public readonly ReaderWriterLockSlim Lock = new(LockRecursionPolicy.NoRecursion);
        public readonly ConcurrentDictionary<int, EntityHubState> EntityStates = new();
    }

    private sealed class EntityHubState
    {
        /// <summary>
        /// Starts at zero, so the first non-zero generation always passes the stale check and
        /// triggers a reset.
        /// </summary>
        public long Generation;
        // Initialised to LONG_MIN so the first incoming event can pass the
        // late-drop check (event.T < lastWatermarkT) without a sentinel
        // branch on the hot path.
        public long LastWatermarkT = long.MinValue;
        public long LastValueEmitT = long.MinValue;
        /// <summary>
        /// Stored as int rather than the enum so Interlocked.Exchange can operate on it.
        /// </summary>
        public int LastEventKind; // EventKind.None by default
        public long LateDropCount;
        public long WatermarkRegressionCount;
        public long WorkerExceptionCount;
    }

    internal sealed record Subscriber(
        ChannelWriter<PropertyChangeEvent> Writer,
        ChannelReader<PropertyChangeEvent> Reader,
        int? EntityIdFilter);

    private enum EventKind
    {
        None = 0,
        Value = 1,
        Watermark = 2,
    }

    private sealed class Subscription : IPropertyChangeSubscription
    {
        private readonly PropertyChangeBus _bus;
        private readonly int _componentId;
        private readonly Subscriber _subscriber;
        private int _disposed;

        public Subscription(PropertyChangeBus bus, int componentId, Subscriber subscriber)
        {
            _bus = bus;
            _componentId = componentId;
            _subscriber = subscriber;
        }

        public ChannelReader<PropertyChangeEvent> Reader => _subscriber.Reader;

        public ValueTask DisposeAsync()
        {
            // Only the first dispose removes and completes; later calls return immediately.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return ValueTask.CompletedTask;
            }

            _bus.RemoveSubscriber(_componentId, _subscriber);
            // Removal happens before completion, so a concurrent Publish holding an older snapshot
            // may still TryWrite, which then returns false.
            _subscriber.Writer.TryComplete();
            return ValueTask.CompletedTask;
        }
    }
}
