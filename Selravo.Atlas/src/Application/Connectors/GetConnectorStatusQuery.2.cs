using MediatR;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Connectors;

/// <summary>
/// Returns the current set of connectors registered with this Atlas host.
/// Backs the read-only connector-status panel in the Portal.
/// </summary>
public sealed record GetConnectorStatusQuery : IQuery<IReadOnlyList<ConnectorStatusEntry>>;

/// <summary>
/// UI-shaped connector-status projection. <see cref="DatasourceCount"/>
/// is a count rather than the full list of datasources.
/// </summary>
public sealed record ConnectorStatusEntry(
    string ConnectionId,
    string ConnectorId,
    string DisplayName,
    int DatasourceCount,
    System.DateTimeOffset RegisteredAt);

/// <summary>
/// Never returns a failure result; the work is synchronous, so the token is not consulted.
/// </summary>
internal sealed class GetConnectorStatusQueryHandler
    : IQueryHandler<GetConnectorStatusQuery, IReadOnlyList<ConnectorStatusEntry>>
{
    private readonly IConnectorRegistry _registry;

    public GetConnectorStatusQueryHandler(IConnectorRegistry registry)
    {
        _registry = registry;
    }

    public Task<Result<IReadOnlyList<ConnectorStatusEntry>>> Handle(
        GetConnectorStatusQuery request,
        CancellationToken cancellationToken)
    {
        // Works from one snapshot of the registry, so connectors registering or leaving during the
        // call do not change the list; an empty registry gives an empty list, not a failure.
        var snapshot = _registry.Snapshot();
        // ToArray materialises the projection here, so the reply does not re-enumerate the
        // snapshot after the handler returns.
        IReadOnlyList<ConnectorStatusEntry> entries = snapshot
            .Select(c => new ConnectorStatusEntry(
                c.ConnectionId,
                c.Advertisement.ConnectorId,
                c.Advertisement.DisplayName,
                c.Advertisement.Datasources.Count,
                c.RegisteredAt))
            .ToArray();

        return Task.FromResult(Result.Success(entries));
    }
}
