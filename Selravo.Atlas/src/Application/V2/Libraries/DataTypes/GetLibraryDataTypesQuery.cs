using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.DataTypes;

/// <summary>
/// Collection: every compound (data) type defined in a library on a
/// branch, read through the orchestrator like every other
/// library-scoped read.
/// </summary>
public record GetLibraryDataTypesQuery(
    string Library,
    string Branch
) : IQuery<IEnumerable<CompoundPropertyType>>;

/// <summary>
/// Lists every compound type in the library on the branch, with no filtering or paging.
/// </summary>
internal sealed class GetLibraryDataTypesQueryHandler(
    IAtlasWriteOrchestrator orchestrator
) : IQueryHandler<GetLibraryDataTypesQuery, IEnumerable<CompoundPropertyType>>
{
    public async Task<Result<IEnumerable<CompoundPropertyType>>>
        Handle(GetLibraryDataTypesQuery request, CancellationToken ct)
    {
        // A library with no data types yields a successful empty sequence rather than a failure.
        return await orchestrator.ExecuteLibraryReadAsync<IEnumerable<CompoundPropertyType>>(
            request.Library,
            request.Branch,
            persistence => Result.Success<IEnumerable<CompoundPropertyType>>(
                persistence.Ontology.GetCompoundTypes()),
            ct);
    }
}
