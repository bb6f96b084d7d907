/*
 * Defines a query for one source's metrics by id, and a handler that first checks that the id
 * exists in the source configuration before reading the tracker.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Services;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetSourceMetricsQuery(string Id) : IQuery<SourceMetrics>;

internal sealed class GetSourceMetricsHandler(
    SourceConfigService config,
    SourceMetricsTracker metrics)
    : IQueryHandler<GetSourceMetricsQuery, SourceMetrics>
{
    public Task<Result<SourceMetrics>> Handle(GetSourceMetricsQuery request, CancellationToken ct)
    {
        // An unknown id yields an entity-not-found failure for Source. Otherwise the tracker is
        // queried with the stored record's Id rather than the requested string.
        var record = config.GetSourceRecord(request.Id);
        return Task.FromResult(record is null
            ? Result.Failure<SourceMetrics>(Error.EntityNotFound(nameof(Shared.Source), request.Id))
            : Result.Success(metrics.Get(record.Id)));
    }
}
