/*
 * Answers a historical data query by handing its request to the historical data orchestrator and
 * returning the items it yields inside a successful response.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Data;

public sealed record GetDataQuery(
    GetDataQueryRequest Request) : IQuery<GetDataQueryResponse>;

internal sealed class GetDataHandler(
    Providers.Orchestrators.HistoricalDataOrchestrator orchestrator) : IQueryHandler<GetDataQuery, GetDataQueryResponse>
{
    public async Task<Result<GetDataQueryResponse>> Handle(
    GetDataQuery query, CancellationToken ct)
    {
        var itemReferences = await orchestrator.GetDataAsync(query.Request, ct);

        // The result is always Success; any exception from the orchestrator propagates uncaught
        // instead of becoming a failed result.
        return Result.Success(new GetDataQueryResponse([.. itemReferences]));
    }
}
