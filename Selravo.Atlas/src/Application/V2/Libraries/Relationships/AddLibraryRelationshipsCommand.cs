/*
 * Checks that a batch of relationship requests is not empty, then passes the whole batch to the
 * write orchestrator as a library write on the given branch, with a commit message built from the
 * items. Inside that write, BatchWriter.Apply sends each item to RelationshipWriter.Create,
 * together with the Ontology from the persistence object the orchestrator supplies and the library
 * name.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Relationships;

/// <summary>
/// Adds one or more relationships to a Library branch as a single commit.
/// </summary>
public record AddLibraryRelationshipsCommand(
        string Library,
        string Branch,
        CommitIdentity Author,
        IReadOnlyList<AddRelationshipRequest> Items)
    : ICommand<IReadOnlyList<RelationshipDefinition>>;

internal sealed class AddLibraryRelationshipsCommandHandler
    : ICommandHandler<AddLibraryRelationshipsCommand, IReadOnlyList<RelationshipDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public AddLibraryRelationshipsCommandHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<IReadOnlyList<RelationshipDefinition>>> Handle(
        AddLibraryRelationshipsCommand request,
        CancellationToken ct)
    {
        // RejectEmpty yields an error for an empty list and null otherwise, so an empty batch
        // returns before the orchestrator is called.
        var empty = BatchWriter.RejectEmpty(request.Items, "relationships");
        if (empty is not null)
            return Result.Failure<IReadOnlyList<RelationshipDefinition>>(empty);

        // The orchestrator's result is returned as is, so any failure from a single item reaches
        // the caller through this result.
        return await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            RelationshipBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => RelationshipWriter.Create(persistence.Ontology, request.Library, item)),
            ct);
    }
}
