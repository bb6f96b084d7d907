/*
 * Pairs a connection id with the advertisement it previously carried.
 */
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

public sealed record ConnectorUnregistered(string ConnectionId, ConnectorAdvertisement PriorAdvertisement);
