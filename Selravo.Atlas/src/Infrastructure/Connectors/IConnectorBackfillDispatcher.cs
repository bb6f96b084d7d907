using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

/// <summary>
/// Server-side seam for query-on-view history pulls: the reader bridge's
/// range read reaches a connector over its route without the bridge
/// depending on the hub.
/// </summary>
public interface IConnectorBackfillDispatcher
{
    /// <summary>
    /// Goes through the route to one connector; the bridge waits for its range response.
    /// </summary>
    ValueTask<ConnectorRangeResponse> GetRangeAsync(
        ConnectorRoute route, ConnectorRangeRequest request, CancellationToken ct);
}
