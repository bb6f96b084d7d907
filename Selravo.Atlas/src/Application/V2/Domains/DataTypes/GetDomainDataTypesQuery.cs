/*
 * Lists the compound data types of a domain branch. The query record holds only the domain and the
 * branch. Its handler passes the orchestrator's cached domain read a delegate that reads all
 * compound types from the ontology and wraps them in a success result.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.DataTypes;

/// <summary>List every data type in the domain's ontology.</summary>
public record GetDomainDataTypesQuery(string Domain, string Branch) : IQuery<IEnumerable<CompoundPropertyType>>;

internal sealed class GetDomainDataTypesQueryHandler : IQueryHandler<GetDomainDataTypesQuery, IEnumerable<CompoundPropertyType>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    public GetDomainDataTypesQueryHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;

    /// <summary>
    /// ToList materialises the types inside the delegate, while the persistence handle is in scope,
    /// rather than returning a lazy sequence over it.
    /// </summary>
    public async Task<Result<IEnumerable<CompoundPropertyType>>> Handle(GetDomainDataTypesQuery request, CancellationToken ct)
        => await _orchestrator.ExecuteCachedDomainReadAsync<IEnumerable<CompoundPropertyType>>(
                request.Domain, request.Branch,
                persistence => Result.Success<IEnumerable<CompoundPropertyType>>(
                    persistence.Ontology.GetCompoundTypes().ToList()),
                ct);
}
