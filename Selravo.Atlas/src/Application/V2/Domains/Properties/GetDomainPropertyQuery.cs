/*
 * Looks up a single property definition of a domain on a branch by a caller-supplied name, through
 * the orchestrator's cached read path, and fails with a not-found error when no definition is
 * returned.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Properties;

public record GetDomainPropertyQuery(string Domain, string Branch, string Name) : IQuery<PropertyDefinition>;

internal sealed class GetDomainPropertyQueryHandler : IQueryHandler<GetDomainPropertyQuery, PropertyDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetDomainPropertyQueryHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<PropertyDefinition>> Handle(GetDomainPropertyQuery request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain, request.Branch, persistence =>
            {
                // The name is turned into a URI, using the ontology's existence check and the URIs
                // of all its properties as inputs.
                var uri = UrnHelper.ResolveToExistingUri(
                    request.Domain,
                    request.Name,
                    persistence.Ontology.PropertyExists,
                    persistence.Ontology.GetProperties().Select(p => p.Uri));
                var property = persistence.Ontology.GetProperty(uri);

                // The not-found error reports the name as the caller gave it, not the resolved
                // URI.
                return property is not null
                    ? Result.Success(property)
                    : Result.Failure<PropertyDefinition>(Error.EntityNotFound("Property", request.Name));
            }, ct);
    }
}
