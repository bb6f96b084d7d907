namespace Selravo.Atlas.Shared.Ingestion;

/// <summary>
/// Status of a subscription.
/// </summary>
public enum SubscriptionStatus
{
    /// <summary>
    /// Active is 0, the default for an unset status.
    /// </summary>
    Active,
    Pending,
    NotSupported,
    SnapshotComplete,
    Faulted,
    Removed,
}
