using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Reverse-direction seam: connector message sinks call into the
/// reader-side subscription state with rows, status changes and watermarks.
/// </summary>
public interface IConnectorSubscriptionReceiver
{
    /// <summary>
    /// asOfT is the observation time the rows are stamped with; kind tells the sink how this emit
    /// should be applied.
    /// </summary>
    void OnRows(string connectionId, Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT);

    /// <summary>
    /// The reason text travels with the status change to status listeners.
    /// </summary>
    void OnStatus(string connectionId, Guid subscriptionId, SubscriptionStatus status, string reason);

    /// <summary>
    /// Marks the time the connector reports the subscription as having reached.
    /// </summary>
    void OnWatermark(string connectionId, Guid subscriptionId, long watermarkT);

    /// <summary>
    /// Raised for each OnRows call.
    /// </summary>
    event Action<SubscriptionRowsReceived>? RowsReceived;

    /// <summary>
    /// Raised for each OnStatus call.
    /// </summary>
    event Action<SubscriptionStatusReceived>? StatusReceived;

    /// <summary>
    /// Raised for each OnWatermark call.
    /// </summary>
    event Action<SubscriptionWatermarkReceived>? WatermarkReceived;
}
