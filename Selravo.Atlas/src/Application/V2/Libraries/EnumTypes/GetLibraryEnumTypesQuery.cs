/*
 * Lists every enumeration type of a library branch by running a read callback through the
 * orchestrator and returning the callback's result unchanged.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.EnumTypes;

/// <summary>
/// Loads the enumeration types defined by a library.
/// </summary>
public record GetLibraryEnumTypesQuery(string Library, string Branch) : IQuery<IEnumerable<EnumerationType>>;

internal sealed class GetLibraryEnumTypesQueryHandler : IQueryHandler<GetLibraryEnumTypesQuery, IEnumerable<EnumerationType>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryEnumTypesQueryHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<IEnumerable<EnumerationType>>> Handle(GetLibraryEnumTypesQuery request, CancellationToken ct)
    {
        // ToList enumerates the ontology inside the callback, so the result is a built list rather
        // than a deferred query. A library with no enum types yields an empty list as a success,
        // not a failure.
        var result = await _orchestrator.ExecuteLibraryReadAsync(
            request.Library, request.Branch, (AtlasPersistence persistence) =>
                Result.Success<IEnumerable<EnumerationType>>(persistence.Ontology.GetEnumTypes().ToList()), ct);
        return result;
    }
}
