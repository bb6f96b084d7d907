/*
 * Applies batch updates and removals of relationship definitions as one orchestrated library write
 * per batch. Each handler first runs BatchWriter.RejectEmpty and returns its error without calling
 * the orchestrator. Otherwise it passes the author, a commit message built from the whole batch,
 * and a lambda in which BatchWriter.Apply runs a per-item RelationshipWriter call against the
 * ontology. How failures within a batch are treated rests with BatchWriter.Apply and the
 * orchestrator.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Relationships;

/// <summary>
/// Update many relationship definitions in one library as a single library write with one commit message.
/// Rejects an empty batch before any write.
/// </summary>
public record UpdateLibraryRelationshipsCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<RelationshipUpdateItem> Items
) : ICommand<IReadOnlyList<RelationshipDefinition>>;

internal sealed class UpdateLibraryRelationshipsCommandHandler : ICommandHandler<UpdateLibraryRelationshipsCommand, IReadOnlyList<RelationshipDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public UpdateLibraryRelationshipsCommandHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<RelationshipDefinition>>> Handle(UpdateLibraryRelationshipsCommand request, CancellationToken ct)
    {
        // A non-null value from RejectEmpty is the error for an unusable batch, and the label
        // names that batch in the error.
        var empty = BatchWriter.RejectEmpty(request.Items, "relationships");
        if (empty is not null) return Result.Failure<IReadOnlyList<RelationshipDefinition>>(empty);

        // The commit message covers all items and is built before the write runs, and each item's
        // Name and Update go with the library to RelationshipWriter.Update.
        return await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library,
            request.Branch,
            request.Author,
            RelationshipBatchCommitMessage.Update(request.Items),
            persistence => BatchWriter.Apply(request.Items, item => RelationshipWriter.Update(persistence.Ontology, request.Library, item.Name, item.Update)),
            ct);
    }
}

/// <summary>
/// Remove many relationship definitions in one library as a single library write with one commit message.
/// Rejects an empty batch before any write.
/// </summary>
public record RemoveLibraryRelationshipsCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names
) : ICommand<IReadOnlyList<string>>;

internal sealed class RemoveLibraryRelationshipsCommandHandler : ICommandHandler<RemoveLibraryRelationshipsCommand, IReadOnlyList<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public RemoveLibraryRelationshipsCommandHandler(IAtlasWriteOrchestrator orchestrator)
        => _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<string>>> Handle(RemoveLibraryRelationshipsCommand request, CancellationToken ct)
    {
        // This is the same guard as in the update handler, with its own label for the error.
        var empty = BatchWriter.RejectEmpty(request.Names, "relationship names");
        if (empty is not null) return Result.Failure<IReadOnlyList<string>>(empty);

        return await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library,
            request.Branch,
            request.Author,
            RelationshipBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply(request.Names, name => RelationshipWriter.Remove(persistence.Ontology, request.Library, name)),
            ct);
    }
}
