/*
 * Updates several entity types of one library branch in a single write. An empty item list fails
 * immediately. Otherwise the orchestrator receives a commit message built from the whole item list
 * and a callback. That callback passes each item's Name and Update to EntityTypeWriter.Update,
 * with BatchWriter.Apply running the per-item calls.
 */
#region

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

#endregion

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

/// <summary>
///   Batch version of <see cref="UpdateEntityTypeCommand" />: resolves the library once, applies every
///   per-entry update, and forks a single commit via the entity-type batch commit message.
/// </summary>
public record UpdateLibraryEntityTypesCommand(
  string Library,
  string Branch,
  CommitIdentity Author,
  IReadOnlyList<EntityTypeUpdateItem> Items) : ICommand<IReadOnlyList<NodeDefinition>>;

internal sealed class UpdateLibraryEntityTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
  : ICommandHandler<UpdateLibraryEntityTypesCommand, IReadOnlyList<NodeDefinition>> {
  public async Task<Result<IReadOnlyList<NodeDefinition>>> Handle(UpdateLibraryEntityTypesCommand request,
    CancellationToken ct) {
    // A non-null error from RejectEmpty is wrapped as this handler's failure type. The
    // orchestrator is never reached for an empty batch.
    if (BatchWriter.RejectEmpty(request.Items, "entity types") is { } error) {
      return Result.Failure<IReadOnlyList<NodeDefinition>>(error);
    }

    // The commit message is computed from all items as a call argument, so it exists before the
    // callback runs any update. Each item's Name selects the target entity type within
    // request.Library.
    return await orchestrator.ExecuteLibraryWriteAsync(
      request.Library, request.Branch, request.Author,
      EntityTypeBatchCommitMessage.Update(request.Items),
      persistence => BatchWriter.Apply(request.Items,
        item => EntityTypeWriter.Update(persistence.Ontology, request.Library, item.Name, item.Update)), ct);
  }
}
