/*
 * Adds a batch of functions to one library branch. An empty item list is turned into a failure
 * before anything else runs. Otherwise the orchestrator receives the library, branch, author, a
 * commit message built from the items, and a callback that creates each item in turn through
 * BatchWriter.Apply.
 */
#region

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

#endregion

namespace Selravo.Atlas.Application.V2.Libraries.Functions;

/// <summary>
///   Batch version of <see cref="AddFunctionCommand" />: resolves the library once, creates every
///   listed function, and forks a single commit via the function batch commit message.
/// </summary>
public record AddLibraryFunctionsCommand(
  string Library,
  string Branch,
  CommitIdentity Author,
  IReadOnlyList<AddFunctionRequest> Items) : ICommand<IReadOnlyList<FunctionDefinition>>;

internal sealed class AddLibraryFunctionsCommandHandler(IAtlasWriteOrchestrator orchestrator)
  : ICommandHandler<AddLibraryFunctionsCommand, IReadOnlyList<FunctionDefinition>> {
  public async Task<Result<IReadOnlyList<FunctionDefinition>>> Handle(AddLibraryFunctionsCommand request,
    CancellationToken ct) {
    // The `is { } error` pattern matches only a non-null return, so null means the list is
    // acceptable and the handler continues. The early return means the orchestrator is never
    // called for an empty batch.
    if (BatchWriter.RejectEmpty(request.Items, "functions") is { } error) {
      return Result.Failure<IReadOnlyList<FunctionDefinition>>(error);
    }

    // Each item is created against the Ontology of the persistence the orchestrator passes in,
    // scoped to request.Library. The orchestrator's awaited result is returned unchanged.
    return await orchestrator.ExecuteLibraryWriteAsync(
      request.Library, request.Branch, request.Author,
      FunctionBatchCommitMessage.Add(request.Items),
      persistence => BatchWriter.Apply(request.Items,
        item => FunctionWriter.Create(persistence.Ontology, request.Library, item)), ct);
  }
}
