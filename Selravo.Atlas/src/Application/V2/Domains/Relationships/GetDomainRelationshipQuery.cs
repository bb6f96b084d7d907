/*
 * Looks up one relationship of a domain on a branch by the name the caller gave, inside a cached
 * read run by the orchestrator, and reports not-found when no definition comes back.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.Relationships;

public record GetDomainRelationshipQuery(string Domain, string Branch, string Name) : IQuery<RelationshipDefinition>;

internal sealed class GetDomainRelationshipQueryHandler(IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetDomainRelationshipQuery, RelationshipDefinition>
{
    /// <summary>
    /// The whole lookup, including name resolution, runs inside the read delegate so it uses the
    /// persistence the orchestrator supplies.
    /// </summary>
    public async Task<Result<RelationshipDefinition>> Handle(GetDomainRelationshipQuery request, CancellationToken ct)
    {
        // Cached domain read.
        return await orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain, request.Branch,
            persistence =>
            {
                // Resolve the requested name to an existing relationship URI of the domain.
                var uri = UrnHelper.ResolveToExistingUri(
                    request.Domain,
                    request.Name,
                    persistence.Ontology.RelationshipExists,
                    persistence.Ontology.GetRelationships().Select(r => r.Uri));
                // The lookup uses the resolved URI, but a miss is reported under the name as
                // requested, so the error shows what the caller sent.
                var relationship = persistence.Ontology.GetRelationship(uri);
                return relationship is not null
                    ? Result.Success(relationship)
                    : Result.Failure<RelationshipDefinition>(
                        Error.EntityNotFound("Relationship", request.Name));
            },
            ct);
    }
}
