using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Change feed of connector registrations: a connection advertising itself
/// and a connection going away.
/// </summary>
public interface IConnectorRegistryEvents
{
    /// <summary>
    /// A connection advertising itself; raises ConnectorAdvertised.
    /// </summary>
    void OnAdvertised(string connectionId, ConnectorAdvertisement advertisement);

    /// <summary>
    /// Carries the prior advertisement so listeners can tell what went away after the connection is
    /// gone.
    /// </summary>
    void OnUnregistered(string connectionId, ConnectorAdvertisement priorAdvertisement);

    event Action<ConnectorAdvertised>? ConnectorAdvertised;

    event Action<ConnectorUnregistered>? ConnectorUnregistered;
}
