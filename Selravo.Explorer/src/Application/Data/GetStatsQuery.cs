/*
 * Answers a stats query by handing its request to the stats data orchestrator and returning the
 * items it yields inside a successful response.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Data;

public sealed record GetStatsQuery(
    GetStatsQueryRequest Request) : IQuery<GetStatsQueryResponse>;

internal sealed class GetStatsHandler(
    Providers.Orchestrators.StatsDataOrchestrator orchestrator) : IQueryHandler<GetStatsQuery, GetStatsQueryResponse>
{
    public async Task<Result<GetStatsQueryResponse>> Handle(
        GetStatsQuery query, CancellationToken ct)
    {
        var itemReferences = await orchestrator.GetStatsAsync(query.Request, ct);

        // The spread collects the yielded items into the response's collection; orchestrator
        // exceptions propagate rather than producing a failed result.
        return Result.Success(new GetStatsQueryResponse([.. itemReferences]));
    }
}
