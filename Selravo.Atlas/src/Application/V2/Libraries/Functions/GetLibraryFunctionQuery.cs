#region

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

#endregion

namespace Selravo.Atlas.Application.V2.Libraries.Functions;

/// <summary>
///   Read-only counterpart of <see cref="AddFunctionCommand" />: opens the library through the shared
///   read path and looks up a single function by local name.
///   Returns an <c>EntityNotFound</c> failure — rather than null — when the function is missing.
/// </summary>
public record GetLibraryFunctionQuery(
  string Library,
  string Branch,
  string Name) : IQuery<FunctionDefinition>;

/// <summary>
/// Uses the orchestrator's read path, so this lookup never forks a commit even though the handler
/// takes the write orchestrator.
/// </summary>
internal sealed class GetLibraryFunctionQueryHandler(IAtlasWriteOrchestrator orchestrator)
  : IQueryHandler<GetLibraryFunctionQuery, FunctionDefinition> {
  public async Task<Result<FunctionDefinition>> Handle(GetLibraryFunctionQuery request, CancellationToken ct) {
    return await orchestrator.ExecuteLibraryReadAsync(
      request.Library, request.Branch, persistence => {
        // The lookup key is a URI built from library and local name, not the bare name.
        var uri = UrnHelper.BuildUri(request.Library, request.Name);
        var function = persistence.Ontology.GetFunction(uri);
        // A missing function becomes an EntityNotFound failure naming the requested local name,
        // never a null success.
        return function is not null
          ? Result.Success(function)
          : Result.Failure<FunctionDefinition>(Error.EntityNotFound("Function", request.Name));
      }, ct);
  }
}
