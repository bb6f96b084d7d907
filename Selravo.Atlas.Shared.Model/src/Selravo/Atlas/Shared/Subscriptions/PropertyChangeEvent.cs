namespace Selravo.Atlas.Shared.Subscriptions;

/// <summary>
/// Timestamp is the commit time the event describes; value and watermark events for the same
/// property are ordered by it.
/// </summary>
public abstract record PropertyChangeEvent(int EntityId, int ComponentId, long Timestamp)
{
    /// <summary>
    /// Adapter-owned monotonic counter for world identity. The host bumps this
    /// on guest-reconstruct, Clear*Component, RelationshipEdgeRemoved,
    /// ClearEntity, and DestroyEntity. Queries compare captured generation
    /// against the current value to drop stale events from the old world —
    /// without it, a post-clear watermark trap emits a PropertyUnset for a
    /// property the consumer no longer believes it has watched. Defaults to
    /// 0 so test fixtures and non-clear paths stay unaffected.
    /// </summary>
    public long WorldGeneration { get; init; } = 0;
}
