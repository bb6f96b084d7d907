/*
 * Pairs a connection id with the connector advertisement it carried.
 */
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

public sealed record ConnectorAdvertised(
    string ConnectionId,
    ConnectorAdvertisement Advertisement);
