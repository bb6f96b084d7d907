/*
 * Removes named relationships from a domain ontology on a branch as one orchestrated write. The
 * list of names becomes a single message and a single batch of per-name removals.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Relationships;

/// <summary>
/// Command to remove relationship(s) from an Atlas domain ontology.
/// </summary>
public record RemoveDomainRelationshipsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

/// <summary>
/// Handler for removing domain relationships.
/// </summary>
internal sealed class RemoveDomainRelationshipsCommandHandler(
    IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<RemoveDomainRelationshipsCommand, IReadOnlyList<string>>
{
    public async Task<Result<IReadOnlyList<string>>> Handle(
        RemoveDomainRelationshipsCommand request,
        CancellationToken ct)
    {
        // Validation runs before the orchestrator is called, so a name list rejected here returns
        // a failed result and no write is started.
        var rejection = BatchWriter.RejectEmpty(request.Names, "relationship names");
        if (rejection is not null)
        {
            return Result.Failure<IReadOnlyList<string>>(rejection);
        }

        // The callback only touches the Ontology of the persistence the orchestrator passes in.
        // BatchWriter.Apply hands each name to RelationshipWriter.Remove, and the orchestrator's
        // result is returned as is.
        return await orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            RelationshipBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply(
                request.Names,
                name => RelationshipWriter.Remove(
                    persistence.Ontology,
                    request.Domain,
                    name)),
            ct);
    }
}
