#region

using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

#endregion

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

/// <summary>
///   Batch version of <see cref="RemoveEntityTypeCommand" />: resolves the library once, removes every
///   listed entity type, and forks a single commit via the entity-type batch commit message.
/// </summary>
public record RemoveLibraryEntityTypesCommand(
  string Library,
  string Branch,
  CommitIdentity Author,
  IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

/// <summary>
/// Handles a batch removal; the handler returns the list result of removing every name, all inside
/// one library write, so the whole batch lands as one commit.
/// </summary>
internal sealed class RemoveLibraryEntityTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
  : ICommandHandler<RemoveLibraryEntityTypesCommand, IReadOnlyList<string>> {
  public async Task<Result<IReadOnlyList<string>>> Handle(RemoveLibraryEntityTypesCommand request,
    CancellationToken ct) {
    // An empty name list is refused here, before the library is opened, so no empty commit is ever
    // forked.
    if (BatchWriter.RejectEmpty(request.Names, "entity type names") is { } error) {
      return Result.Failure<IReadOnlyList<string>>(error);
    }

    // The commit message is built from the full name list up front, independent of which removals
    // succeed inside the write.
    return await orchestrator.ExecuteLibraryWriteAsync(
      request.Library, request.Branch, request.Author,
      EntityTypeBatchCommitMessage.Remove(request.Names),
      persistence => BatchWriter.Apply(request.Names,
        name => EntityTypeWriter.Remove(persistence.Ontology, request.Library, name)), ct);
  }
}
