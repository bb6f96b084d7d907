using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Singleton default: routes inbound OnRows/OnStatus/OnWatermark callbacks to
/// subscribers via .NET events. Closed or rejected subscriptions drop their labels.
/// </summary>
public sealed class ConnectorSubscriptionReceiver : IConnectorSubscriptionReceiver
{
    private readonly IConnectorSubscriptionLabels _labels;
    private readonly ILogger<ConnectorSubscriptionReceiver> _log;

    public ConnectorSubscriptionReceiver(
        IConnectorSubscriptionLabels labels,
        ILogger<ConnectorSubscriptionReceiver> log)
    {
        _labels = labels;
        _log = log;
    }

    public event Action<SubscriptionRowsReceived>? RowsReceived;
    public event Action<SubscriptionStatusReceived>? StatusReceived;
    public event Action<SubscriptionWatermarkReceived>? WatermarkReceived;

    public void OnRows(string connectionId, Guid subscriptionId, CompoundRowSet rows, EmitKind kind, long asOfT)
    {
        var evt = new SubscriptionRowsReceived(connectionId, subscriptionId, rows, kind, asOfT);
        Fan(RowsReceived, evt);
    }

    public void OnStatus(string connectionId, Guid subscriptionId, SubscriptionStatus status, string? reason)
    {
        var evt = new SubscriptionStatusReceived(connectionId, subscriptionId, status, reason);
        Fan(StatusReceived, evt);

        // Labels are dropped only after listeners have seen the final status, so a handler
        // reacting to Removed or NotSupported can still look them up.
        if (status is SubscriptionStatus.Removed or SubscriptionStatus.NotSupported)
        {
            _labels.Remove(subscriptionId);
        }
    }

    public void OnWatermark(string connectionId, Guid subscriptionId, long watermarkT)
    {
        var evt = new SubscriptionWatermarkReceived(connectionId, subscriptionId, watermarkT);
        Fan(WatermarkReceived, evt);
    }

    /// <summary>
    /// Delegates are invoked in subscription order on the caller's thread; a null handler means
    /// nobody subscribed and the event is skipped.
    /// </summary>
    private void Fan<T>(Action<T>? handler, T evt)
    {
        if (handler is null) return;
        // Per-handler try so one failing subscriber doesn't starve the others.
        foreach (var h in handler.GetInvocationList().Cast<Action<T>>())
        {
            try { h(evt); }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so the connector's callback never sees a
                // listener failure.
                _log.LogError(ex, "Subscription receiver handler threw for {EventType}; continuing fan-out.", typeof(T).Name);
            }
        }
    }
}
