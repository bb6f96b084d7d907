using Selravo.Core.API.I3x.Subscriptions;

namespace Selravo.Atlas.Presentation.API.I3x;

/// <summary>
/// An element a connector watches within a polling subscription. The per-element maxDepth is the
/// one the register call asked for (S010) — elements of one subscription can watch at different
/// depths. LastDelivered is the element's most recently delivered reading, compared against each
/// polled reading to emit only value changes (S009). The per-element maxDepth and LastDelivered
/// are guarded by the element's own lock, taken by Sync.
/// </summary>
public sealed class I3xWatchedElement
{
    /// <summary>
    /// Overwritten by each Register call, so the most recent register wins for an element
    /// registered at several depths.
    /// </summary>
    public int MaxDepth { get; set; }

    public I3xSyncUpdate? LastDelivered { get; set; }
}

/// <summary>
/// One watched element's freshly polled reading together with whether its timestamp is authoritative.
/// Value changes drive delivery (S009): an element whose value, quality and timestamp all match the
/// element's LastDelivered reading is suppressed, so a connector sees only new data rather than every
/// watched element on every cycle. A timestamp that is not authoritative never makes a reading a
/// change on its own — idle ticks refresh the timestamp on otherwise-identical readings.
/// TimestampIsSource reports whether a non-empty timestamp came from the data source rather than
/// wall-clock, and controls timestamp tracking in the change comparison (S012).
/// </summary>
public sealed record I3xPolledReading(I3xSyncUpdate Update, bool TimestampIsSource = false);

/// <summary>
/// In-memory polling-subscription store for the i3X router. A thin adapter over
/// I3xSubscriptionRegistry: it keeps the (clientId, subscriptionId) ownership handling of the base,
/// and adds the update semantics a Selravo subscription needs — register/upsert, unregister, and
/// change-filtered delivery sync. A subscription scopes which watched elements produce updates and
/// how far their children are expanded; delivery emits an element's freshly polled reading only when
/// it differs from that element's last-delivered reading (S009), handing the survivors to the
/// subscription's sequence/queue/ack core.
/// </summary>
public sealed class I3xSubscriptionStore : I3xSubscriptionRegistry<I3xWatchedElement, I3xSyncUpdate>
{
    /// <summary>
    /// AllowNamedFloatingPointLiterals writes NaN and Infinity as strings instead of throwing, so
    /// ValueEquals can serialize any double reading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions ValueComparisonOptions = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public I3xSubscriptionStore(I3xSubscriptionOptions? options = null) : base(options)
    {
    }

    /// <summary>
    /// Registers elements into an existing subscription for its owner (S008 upsert). Idempotent:
    /// adding an element already watched just refreshes its watch at the given maxDepth, so
    /// re-registering is safe. Returns false when the subscription does not exist or is owned by a
    /// different client.
    /// </summary>
    public bool Register(string subscriptionId, string clientId, IEnumerable<string> elementIds, int maxDepth)
    {
        var sub = TryGet(subscriptionId, clientId);
        if (sub is null)
        {
            return false;
        }

        foreach (var id in elementIds)
        {
            // AddOrUpdate keeps the existing instance on re-register, so LastDelivered survives
            // and re-registering does not force a redelivery.
            sub.Items.AddOrUpdate(
                id,
                _ => new I3xWatchedElement { MaxDepth = maxDepth },
                (_, existing) =>
                {
                    existing.MaxDepth = maxDepth;
                    return existing;
                });
        }

        return true;
    }

    /// <summary>
    /// Unregisters elements from a subscription for its owner (S008). Idempotent: removing an
    /// element that is not watched is a no-op, matching the i3X unregister contract. Returns false
    /// when the subscription does not exist or is owned by a different client.
    /// </summary>
    public bool Unregister(string subscriptionId, string clientId, IEnumerable<string> elementIds)
    {
        var sub = TryGet(subscriptionId, clientId);
        if (sub is null)
        {
            return false;
        }

        foreach (var id in elementIds)
        {
            // TryRemove on an absent id returns false and is ignored, which is what makes repeated
            // unregister a no-op.
            sub.Items.TryRemove(id, out _);
        }

        return true;
    }

    /// <summary>
    /// Unregisters a single element from a subscription for its owner (S011). Returns true when the
    /// element was removed; false when it was not watched, or when the subscription does not exist
    /// or is owned by a different client.
    /// </summary>
    public bool TryUnregister(string subscriptionId, string clientId, string elementId)
    {
        var sub = TryGet(subscriptionId, clientId);
        // Short-circuits so a missing or foreign subscription gives false without touching Items.
        return sub is not null && sub.Items.TryRemove(elementId, out _);
    }

    /// <summary>
    /// Change-filtered delivery sync. Only watched elements whose freshly polled reading differs from
    /// their last-delivered reading produce updates (S009); the survivors are handed to the
    /// subscription's Sync(lastSequenceNumber, updates). Returns null when the subscription does not
    /// exist or is owned by a different client.
    /// </summary>
    public new I3xSyncResult<I3xSyncUpdate>? Sync(string subscriptionId, string clientId, long? lastSequenceNumber, IReadOnlyList<I3xPolledReading> readings)
    {
        var sub = TryGet(subscriptionId, clientId);
        if (sub is null)
        {
            return null;
        }

        var changed = new List<I3xSyncUpdate>();
        foreach (var reading in readings)
        {
            // Readings for elements not watched (never registered, or unregistered between polling
            // and sync) are dropped silently rather than failing the sync.
            if (!sub.Items.TryGetValue(reading.Update.ElementId, out var watched))
            {
                continue;
            }

            // Locking the element makes compare-then-store atomic, so two concurrent syncs on one
            // subscription cannot both see the same reading as new and deliver it twice.
            lock (watched)
            {
                if (!HasChanged(watched.LastDelivered, reading))
                {
                    continue;
                }

                // LastDelivered moves forward before the subscription's queue accepts the update,
                // so a reading handed over here is never offered again even if the caller never
                // acks it.
                watched.LastDelivered = reading.Update;
            }
            changed.Add(reading.Update);
        }

        // An empty changed list is still passed on, so the sequence/ack handling runs on every
        // cycle even when nothing changed.
        return sub.Sync(lastSequenceNumber, changed);
    }

    /// <summary>
    /// Internal for WatchedElement value-change classification coverage; callers reach it through
    /// Sync. A reading counts as changed when its quality, value, or (when authoritative)
    /// timestamp differs from the element's last-delivered reading — any field carries change (S012).
    /// </summary>
    internal static bool HasChanged(I3xSyncUpdate? delivered, I3xPolledReading reading)
    {
        // The first reading after registration always counts as a change, so a newly watched
        // element delivers its current state once.
        if (delivered is null)
        {
            return true;
        }

        var update = reading.Update;
        // Ordinal comparison means quality strings differing only in case count as a change.
        if (!string.Equals(delivered.Quality, update.Quality, StringComparison.Ordinal))
        {
            return true;
        }

        if (!ValueEquals(delivered.Value, update.Value))
        {
            return true;
        }

        // Timestamp is checked last and only when authoritative: a wall-clock tick on an identical
        // value and quality returns false here.
        return reading.TimestampIsSource && !string.Equals(delivered.Timestamp, update.Timestamp, StringComparison.Ordinal);
    }

    private static bool ValueEquals(object? a, object? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        // Exactly one side null is a change; both null was already caught by the reference check
        // above.
        if (a is null || b is null)
        {
            return false;
        }

        // Readings reach the wire as boxed primitives or JsonElement. Comparing the serialized
        // JSON text is type-blind, and named floating-point literals keep NaN from throwing.
        return string.Equals(System.Text.Json.JsonSerializer.Serialize(a, ValueComparisonOptions), System.Text.Json.JsonSerializer.Serialize(b, ValueComparisonOptions), StringComparison.Ordinal);
    }
}
