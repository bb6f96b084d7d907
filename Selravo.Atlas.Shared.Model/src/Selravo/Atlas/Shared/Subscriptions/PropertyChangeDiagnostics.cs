namespace Selravo.Atlas.Shared.Subscriptions;

/// <summary>
/// Per-property snapshot of subscription-manager health. Surfaced by
/// `IQuerySubscriptionManager.GetPropertyDiagnostics()`.
/// </summary>
public sealed record PropertyChangeDiagnostics(
    int EntityId,
    int ComponentId,
    long LastWatermarkT,
    long LastValueEmitT,
    /// <summary>
    /// Total value events sitting in the per-property pending dictionary,
    /// across all regions and times. Indicates whether the worker is keeping
    /// up: 0 means drained.
    /// </summary>
    int PendingDepth,
    /// <summary>Number of live subscriber channels for this property.</summary>
    int SubscriberCount,
    /// <summary>
    /// Late events that arrived for a `(RegionId, T)` cell the watermark had
    /// already advanced past. Value events that get scheduled past their
    /// cell's watermark are dead-lettered with a warning log and counted
    /// here for telemetry.
    /// </summary>
    long LateDropCount,
    /// <summary>
    /// Count of watermark advances that arrived for a timestamp lower than
    /// the cell's prior watermark — must stay 0 under the engine's monotonic
    /// TimeContext contract.
    /// </summary>
    long WatermarkRegressionCount,
    /// <summary>
    /// Count of `OperationCanceledException`s absorbed by the worker loop at
    /// the cancellation boundary — steady-state under the unsubscribe path,
    /// surfaced for liveness telemetry alongside
    /// `WatermarkRegressionCount`.
    /// </summary>
    long WorkerExceptionCount,
    /// <summary>
    /// Adapter-owned monotonic counter bumped on guest-reconstruct,
    /// Clear*Component, RelationshipEdgeRemoved, ClearEntity, and
    /// DestroyEntity. Compared against the `worldGeneration` carried on
    /// each event to drop pre-reconstruct events and guard against the
    /// post-clear watermark trap. Always 0 when the WatchProperty path is
    /// inactive (no host adapter).
    /// </summary>
    long WorldGeneration = 0
);
