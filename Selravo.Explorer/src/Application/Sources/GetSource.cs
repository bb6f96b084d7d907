/*
 * Defines a query that carries a source id, and a handler that passes that id and the cancellation
 * token straight to the source orchestrator, returning its result unchanged.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetSourceDetailsQuery(string Id) : IQuery<Shared.Source>;

internal sealed class GetSourceDetailsHandler(SourceOrchestrator orchestrator) : IQueryHandler<GetSourceDetailsQuery, Shared.Source>
{
    public Task<Result<Shared.Source>> Handle(GetSourceDetailsQuery request, CancellationToken ct)
        => orchestrator.GetAsync(request.Id, ct);
}
