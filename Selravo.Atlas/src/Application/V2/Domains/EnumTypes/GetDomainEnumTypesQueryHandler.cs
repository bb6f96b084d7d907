/*
 * Lists every enum type of a domain through the orchestrator's cached read path and wraps them in
 * a success result.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;

internal sealed class GetDomainEnumTypesQueryHandler(IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetDomainEnumTypesQuery, IEnumerable<EnumerationType>>
{
    public async Task<Result<IEnumerable<EnumerationType>>> Handle(
        GetDomainEnumTypesQuery request,
        CancellationToken ct) =>
        await orchestrator.ExecuteCachedDomainReadAsync(domain: request.Domain, branch: request.Branch, query: persistence => Result.Success<IEnumerable<EnumerationType>>(persistence.Ontology.GetEnumTypes().ToList()), ct:
            ct);
}
