/*
 * Looks up one enumeration type by name in a library branch and returns either the type or a
 * not-found failure. The handler passes a read callback to the orchestrator's library read scope.
 * Inside it, the requested name is resolved to an existing URI and the type is fetched from the
 * ontology. Whatever success or failure the callback produces goes back to the caller unchanged.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.EnumTypes;

/// <summary>
/// Loads a single enumeration type from a library.
/// </summary>
public record GetLibraryEnumTypeQuery(string Library, string Branch, string Name) : IQuery<EnumerationType>;

internal sealed class GetLibraryEnumTypeQueryHandler : IQueryHandler<GetLibraryEnumTypeQuery, EnumerationType>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryEnumTypeQueryHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<EnumerationType>> Handle(GetLibraryEnumTypeQuery request, CancellationToken ct)
    {
        var result = await _orchestrator.ExecuteLibraryReadAsync(
            request.Library, request.Branch, (AtlasPersistence persistence) =>
            {
                // The resolver receives a check that a candidate URI exists and the URIs of all
                // enum types on this branch; a null result means nothing matched.
                var uri = UrnHelper.ResolveToExistingUri(request.Library, request.Name,
                    candidate => persistence.Ontology.GetEnumType(candidate) != null,
                    persistence.Ontology.GetEnumTypes().Select(e => e.Uri));
                // An unresolved name and a URI with no stored type both end in EntityNotFound,
                // reported with the name as the caller gave it.
                var enumType = uri == null ? null : persistence.Ontology.GetEnumType(uri);
                if (enumType == null)
                    return Result.Failure<EnumerationType>(
                        Error.EntityNotFound("EnumType", request.Name));
                return Result.Success(enumType);
            }, ct);
        return result;
    }
}
