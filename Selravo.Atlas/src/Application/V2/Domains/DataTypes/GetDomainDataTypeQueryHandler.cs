/*
 * Looks up one compound data type in a domain branch by short name or URI. The lookup runs in a
 * delegate handed to the orchestrator's cached domain read, which supplies the persistence handle.
 * The delegate resolves the name against the URIs of existing compound types, fetches the match,
 * and otherwise returns an EntityNotFound failure.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.DataTypes;

internal sealed class GetDomainDataTypeQueryHandler : IQueryHandler<GetDomainDataTypeQuery, CompoundPropertyType>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;
    public GetDomainDataTypeQueryHandler(IAtlasWriteOrchestrator orchestrator) => _orchestrator = orchestrator;

    public async Task<Result<CompoundPropertyType>> Handle(GetDomainDataTypeQuery request, CancellationToken ct)
        => await _orchestrator.ExecuteCachedDomainReadAsync<CompoundPropertyType>(
                request.Domain, request.Branch,
                persistence =>
                {
                    // Accept a short name OR a URI.
                    var resolved = UrnHelper.ResolveToExistingUri(
                        request.Domain, request.Name,
                        candidate => persistence.Ontology.GetCompoundType(candidate) is not null,
                        persistence.Ontology.GetCompoundTypes().Select(c => c.Uri));
                    // A null resolution means no candidate matched, so the lookup is skipped and
                    // the not-found error below carries the name exactly as the caller sent it.
                    var type = resolved is null ? null : persistence.Ontology.GetCompoundType(resolved);
                    return type is not null
                        ? Result.Success(type)
                        : Result.Failure<CompoundPropertyType>(Error.EntityNotFound("DataType", request.Name));
                },
                ct);
}
