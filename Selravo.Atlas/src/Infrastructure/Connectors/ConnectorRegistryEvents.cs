using Microsoft.Extensions.Logging;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Concrete <see cref="IConnectorRegistryEvents"/>. Handlers added via += run synchronously in
/// registration order. A handler that throws is logged and swallowed so one bad subscriber
/// cannot block updates to all others — matches architecture §4.4's "registrations persist for
/// the connector's lifetime" + the eventing isolation contract.
/// </summary>
public sealed class ConnectorRegistryEvents : IConnectorRegistryEvents
{
    /// <summary>
    /// Used only to report handler failures; handlers are never retried.
    /// </summary>
    private readonly ILogger<ConnectorRegistryEvents> _log;

    public ConnectorRegistryEvents(ILogger<ConnectorRegistryEvents> log)
    {
        _log = log;
    }

    public event Action<ConnectorAdvertised>? ConnectorAdvertised;
    public event Action<ConnectorUnregistered>? ConnectorUnregistered;

    public void OnAdvertised(string connectionId, ConnectorAdvertisement advertisement)
    {
        var evt = new ConnectorAdvertised(connectionId, advertisement);
        Fan(ConnectorAdvertised, evt);
    }

    public void OnUnregistered(string connectionId, ConnectorAdvertisement priorAdvertisement)
    {
        var evt = new ConnectorUnregistered(connectionId, priorAdvertisement);
        Fan(ConnectorUnregistered, evt);
    }

    private void Fan<T>(Action<T>? handler, T evt)
    {
        if (handler is null)
            return;

        // Each delegate is invoked on its own so one throwing handler does not stop the remaining
        // ones; a plain multicast invoke would stop at the first exception.
        foreach (var subscriber in handler.GetInvocationList())
        {
            try
            {
                ((Action<T>)subscriber)(evt);
            }
            catch (Exception ex)
            {
                _log.LogError(ex,
                    "Connector registry events handler threw for {EventType}; continuing fan-out.",
                    typeof(T).Name);
            }
        }
    }
}
