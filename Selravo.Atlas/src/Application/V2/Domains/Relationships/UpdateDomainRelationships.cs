/*
 * Applies a batch of relationship updates to a domain ontology on a branch as one orchestrated
 * write, and returns the resulting relationship definitions. Each item pairs a relationship name
 * with the update to apply to it.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Relationships;

/// <summary>
/// Command to update one or more relationships in an Atlas domain ontology.
/// </summary>
public record UpdateDomainRelationshipsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<RelationshipUpdateItem> Items) : ICommand<IReadOnlyList<RelationshipDefinition>>;

/// <summary>
/// Handler for updating domain relationships.
/// </summary>
internal sealed class UpdateDomainRelationshipsCommandHandler(
    IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<UpdateDomainRelationshipsCommand, IReadOnlyList<RelationshipDefinition>>
{
    public async Task<Result<IReadOnlyList<RelationshipDefinition>>> Handle(
        UpdateDomainRelationshipsCommand request,
        CancellationToken ct)
    {
        // An item list rejected by RejectEmpty ends the call with a failed result before any write
        // is attempted.
        var rejection = BatchWriter.RejectEmpty(request.Items, "relationships");
        if (rejection is not null)
        {
            return Result.Failure<IReadOnlyList<RelationshipDefinition>>(rejection);
        }

        // The message is built from the whole item list before the write starts. Inside the
        // callback, each item is applied to the orchestrator-supplied Ontology using its own Name
        // and Update.
        return await orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            RelationshipBatchCommitMessage.Update(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => RelationshipWriter.Update(
                    persistence.Ontology,
                    request.Domain,
                    item.Name,
                    item.Update)),
            ct);
    }
}
