/*
 * Returns every property definition of a domain on a branch through the orchestrator's cached read
 * path, wrapping the list in a success result.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Properties;

public record GetDomainPropertiesQuery(string Domain, string Branch) : IQuery<IEnumerable<PropertyDefinition>>;

internal sealed class GetDomainPropertiesQueryHandler : IQueryHandler<GetDomainPropertiesQuery, IEnumerable<PropertyDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetDomainPropertiesQueryHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<IEnumerable<PropertyDefinition>>> Handle(GetDomainPropertiesQuery request, CancellationToken ct)
    {
        // ToList enumerates the properties inside the callback, while the persistence handed in is
        // in use, rather than leaving a lazy query over it to the caller.
        return await _orchestrator.ExecuteCachedDomainReadAsync<IEnumerable<PropertyDefinition>>(
            request.Domain, request.Branch, persistence =>
                Result.Success<IEnumerable<PropertyDefinition>>(persistence.Ontology.GetProperties().ToList()),
            ct);
    }
}
