namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Per-bindingPath metadata about the active connector subscription: its
/// allowed latency and whether it is live.
/// </summary>
public interface IConnectorSubscriptionInfo
{
    /// <summary>
    /// Null when the binding path has no allowed latency to report.
    /// </summary>
    TimeSpan? GetAllowedLatency(string bindingPath);

    /// <summary>
    /// Whether the binding path's subscription is currently live.
    /// </summary>
    bool IsLive(string bindingPath);
}
