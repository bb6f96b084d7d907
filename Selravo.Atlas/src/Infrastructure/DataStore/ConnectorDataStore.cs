/*
 * Serves external range reads for a binding path. It resolves the path through the connector
 * registry to a client route and a property URI, then sends the pushdown request through the
 * backfill dispatcher. GetRangeAsync assembles the returned rows into compound values, while
 * GetRowsetAsync returns the raw columnar response. When no connector is registered, neither
 * method calls the dispatcher, and both return no rows with the whole request as the residual.
 */
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.QueryEngine;
using Selravo.Atlas.Shared.Ingestion;
using Selravo.Atlas.Shared.Model;
using Selravo.Atlas.Shared.Pushdown;

namespace Selravo.Atlas.Infrastructure.DataStore;

public sealed class ConnectorDataStore : IExternalDataStore
{
    private readonly IConnectorRegistry _registry;
    private readonly IConnectorBackfillDispatcher _dispatcher;
    private readonly ILogger<ConnectorDataStore> _log;

    public ConnectorDataStore(
        IConnectorRegistry registry,
        IConnectorBackfillDispatcher dispatcher,
        ILogger<ConnectorDataStore> log)
    {
        _registry = registry;
        _dispatcher = dispatcher;
        _log = log;
    }

    public async ValueTask<StoreRangeResult> GetRangeAsync(string bindingPath, PushdownRequest request, CompoundTypeDescriptor compoundType, System.Threading.CancellationToken ct = default)
    {
        // route and propertyUri are read only after a successful resolve, which is why the
        // null-forgiving operators appear below.
        if (!_registry.TryResolve(bindingPath, out var route, out var propertyUri))
        {
            _log.LogDebug("No connector registered for {Path}; returning whole-request residual", bindingPath);
            // Reporting the full request as the residual signals to the caller that none of it was
            // satisfied here.
            return new StoreRangeResult(System.Array.Empty<CompoundValue>(), PushdownResidual.From(request));
        }

        var response = await _dispatcher.GetRangeAsync(route!, new ConnectorRangeRequest(propertyUri!, request), ct);
        var rows = CompoundRowSetAssembler.Assemble(response.Rows, compoundType, _log);
        // The connector's own residual is passed through, so any part it could not push down stays
        // with the caller.
        return new StoreRangeResult(rows, response.Residual);
    }

    // Raw columnar counterpart of GetRangeAsync above: returns the connector's rowset without DTO projection.
    public async ValueTask<ConnectorRangeResponse> GetRowsetAsync(string bindingPath, PushdownRequest request, System.Threading.CancellationToken ct = default)
    {
        if (!_registry.TryResolve(bindingPath, out var route, out var propertyUri))
        {
            _log.LogDebug("No connector registered for {Path}; GetRowsetAsync returning empty rowset", bindingPath);
            return new ConnectorRangeResponse(new CompoundRowSet(0, []), PushdownResidual.From(request));
        }

        var response = await _dispatcher.GetRangeAsync(route!, new ConnectorRangeRequest(propertyUri!, request), ct);
        return response;
    }
}
