namespace Selravo.Atlas.Shared.Subscriptions;

/// <summary>
/// Snapshot of all compound-spine leaf values at a particular commit timestamp.
/// Leaf value objects are immutable; the snapshot itself is read-only after
/// construction. The Query Subscription Manager builds one snapshot per
/// dispatch when the route is compound and broadcasts it to every NCALL on
/// that route, so script execution can read leaf values without touching the
/// (non-thread-safe) graph.
///
/// The host owns eviction: each `Ncall_Instance` must `Release()` any held
/// snapshot when its NCALL unsubscribes, so a freed snapshot's
/// `LeafValues` dictionary becomes eligible for GC. No explicit
/// invalidation event is needed today — `ClearEntity` / property change
/// re-issues produce a fresh snapshot whose pointer is broadcast on the
/// next tick, and the prior dictionary loses its last reference at the
/// next snapshot install.
/// </summary>
public sealed class CompoundLeafSnapshot
{
    /// <summary>
    /// PropertyId → most recent value for that leaf at the snapshot's
    /// timestamp. Walking a compound chain on the script thread becomes one
    /// dictionary lookup per N-Call tick instead of a graph traversal.
    /// </summary>
    public IReadOnlyDictionary<int, object> LeafValues { get; }

    /// <summary>
    /// The dictionary is kept by reference, not copied, so the caller must not mutate it after
    /// handing it over or readers on the script thread see the change.
    /// </summary>
    public CompoundLeafSnapshot(IReadOnlyDictionary<int, object> leafValues)
    {
        // A null map would turn every leaf lookup into a NullReferenceException on the script
        // thread, so reject it at construction instead.
        ArgumentNullException.ThrowIfNull(leafValues);
        LeafValues = leafValues;
    }
}
