/*
 * Forwards a range request to the single connector client named by the route's SignalR connection
 * id and awaits its typed reply. A null route or request throws before anything is sent.
 */
using Microsoft.AspNetCore.SignalR;
using Selravo.Atlas.Presentation.Hubs;
using Selravo.Atlas.Shared.Ingestion;

namespace Selravo.Atlas.Infrastructure.Connectors;

public sealed class ConnectorBackfillDispatcher(
    IHubContext<ConnectorHub> hub) : IConnectorBackfillDispatcher
{
    public async ValueTask<ConnectorRangeResponse> GetRangeAsync(
        ConnectorRoute route,
        ConnectorRangeRequest request,
        System.Threading.CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(request);

        // Server→client uses the typed invoke with a static return type.
        var response = await hub.Clients.Client(route.ConnectionId)
            .InvokeAsync<ConnectorRangeResponse>("GetRange", request, ct);

        return response;
    }
}
