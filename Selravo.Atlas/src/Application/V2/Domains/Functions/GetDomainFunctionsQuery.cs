/*
 * Lists every Function in a domain branch's ontology by passing a read callback to the
 * orchestrator for the given domain and branch.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

public record GetDomainFunctionsQuery(
    string Domain,
    string Branch) : IQuery<IEnumerable<FunctionDefinition>>;

internal sealed class GetDomainFunctionsQueryHandler : IQueryHandler<GetDomainFunctionsQuery, IEnumerable<FunctionDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetDomainFunctionsQueryHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;

    public async Task<Result<IEnumerable<FunctionDefinition>>> Handle(GetDomainFunctionsQuery request, CancellationToken ct)
    {
        // The callback never reports failure. ToList enumerates the functions inside the callback,
        // so the caller gets a materialized list rather than a deferred query.
        return await _orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain,
            request.Branch,
            persistence => Result.Success<IEnumerable<FunctionDefinition>>(persistence.Ontology.GetFunctions().ToList()),
            ct);
    }
}
