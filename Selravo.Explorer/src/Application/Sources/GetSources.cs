/*
 * Answers a parameterless query for every source by asking the orchestrator for its full set and
 * wrapping that set in a successful result, without touching configuration or metrics.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Source.Abstractions.Interfaces;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Application.Sources;

public sealed record GetSourcesQuery : IQuery<IEnumerable<Shared.Source>>;

/// <summary>
/// Always succeeds; whatever the orchestrator returns, including an empty set, is passed through
/// unchanged.
/// </summary>
internal sealed class GetSourcesHandler(SourceOrchestrator orchestrator) : IQueryHandler<GetSourcesQuery, IEnumerable<Shared.Source>>
{
    public Task<Result<IEnumerable<Shared.Source>>> Handle(GetSourcesQuery request, CancellationToken cancellationToken)
    {
        // GetAll is synchronous and takes no cancellation token, so the token passed to Handle
        // goes unused.
        var sources = orchestrator.GetAll();
        return Task.FromResult<Result<IEnumerable<Shared.Source>>>(Result.Success(sources));
    }
}
