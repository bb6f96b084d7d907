/*
 * Lists every relationship of a domain on a branch through the orchestrator's cached read,
 * returning them as one successful result.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.Relationships;

public record GetDomainRelationshipsQuery(string Domain, string Branch) : IQuery<IEnumerable<RelationshipDefinition>>;

internal sealed class GetDomainRelationshipsQueryHandler(IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetDomainRelationshipsQuery, IEnumerable<RelationshipDefinition>>
{
    /// <summary>
    /// ToList copies the relationships while the read delegate still holds the persistence, so the
    /// caller gets a finished list rather than a query that runs later.
    /// </summary>
    public async Task<Result<IEnumerable<RelationshipDefinition>>> Handle(GetDomainRelationshipsQuery request, CancellationToken ct)
    {
        // Cached domain read.
        return await orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain, request.Branch,
            persistence => Result.Success<IEnumerable<RelationshipDefinition>>(persistence.Ontology.GetRelationships().ToList()),
            ct);
    }
}
