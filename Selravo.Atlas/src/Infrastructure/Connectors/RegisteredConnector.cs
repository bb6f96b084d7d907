/*
 * Element of IConnectorRegistry.Snapshot: a connection, its advertisement and registration time.
 */
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

public sealed record RegisteredConnector(
    string ConnectionId,
    ConnectorAdvertisement Advertisement,
    DateTimeOffset RegisteredAt);
