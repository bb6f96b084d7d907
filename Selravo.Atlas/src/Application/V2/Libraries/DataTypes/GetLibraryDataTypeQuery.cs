/*
 * Looks up one compound data type in a library on a branch, accepting either a short name or a
 * full URN. Inside the orchestrator's read scope, the handler resolves the name against existing
 * compound types, fetches the match, and turns any miss into a not-found failure.
 */
using Selravo.Atlas;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.DataTypes;

/// <summary>
/// Single data type (compound template) by unqualified name or full
/// URN → template definition, read through the orchestrator exactly as
/// the collection query is.
/// </summary>
public record GetLibraryDataTypeQuery(
    string Library,
    string Branch,
    string Name
) : IQuery<CompoundPropertyType>;

internal sealed class GetLibraryDataTypeQueryHandler(
    IAtlasWriteOrchestrator orchestrator
) : IQueryHandler<GetLibraryDataTypeQuery, CompoundPropertyType>
{
    public async Task<Result<CompoundPropertyType>>
        Handle(GetLibraryDataTypeQuery request, CancellationToken ct)
    {
        return await orchestrator.ExecuteLibraryReadAsync<CompoundPropertyType>(
            request.Library,
            request.Branch,
            persistence =>
            {
                // The resolver gets an existence check and every known compound type URI to match
                // the requested name against; a null result means no match.
                var resolved = UrnHelper.ResolveToExistingUri(
                    request.Library,
                    request.Name,
                    candidate => persistence.Ontology.GetCompoundType(candidate) is not null,
                    persistence.Ontology.GetCompoundTypes().Select(c => c.Uri));
                // The resolver yields an identifier rather than the type, so the type is fetched
                // again here.
                var type = resolved is null ? null : persistence.Ontology.GetCompoundType(resolved);
                // The not-found error carries the name exactly as requested, not any resolved URI.
                return type is null
                    ? Result.Failure<CompoundPropertyType>(
                        Error.EntityNotFound("DataType", request.Name))
                    : Result.Success<CompoundPropertyType>(type);
            },
            ct);
    }
}
