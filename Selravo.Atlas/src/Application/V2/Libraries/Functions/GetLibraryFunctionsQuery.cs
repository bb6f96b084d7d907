/*
 * Lists the functions of a library on a branch by asking the orchestrator for a library read and
 * wrapping the Ontology's GetFunctions result as a success.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Functions;

/// <summary>
///   Lists the functions defined in a library on the given branch.
/// </summary>
public record GetLibraryFunctionsQuery(string Library, string Branch)
    : IQuery<IEnumerable<FunctionDefinition>>;

internal sealed class GetLibraryFunctionsQueryHandler(IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetLibraryFunctionsQuery, IEnumerable<FunctionDefinition>>
{
    public async Task<Result<IEnumerable<FunctionDefinition>>> Handle(
        GetLibraryFunctionsQuery request,
        CancellationToken ct)
    {
        // The read takes no author or commit message, and the delegate only ever builds a success,
        // so any failure result comes from ExecuteLibraryReadAsync itself.
        return await orchestrator.ExecuteLibraryReadAsync<IEnumerable<FunctionDefinition>>(
            request.Library,
            request.Branch,
            persistence => Result.Success(persistence.Ontology.GetFunctions()),
            ct);
    }
}
