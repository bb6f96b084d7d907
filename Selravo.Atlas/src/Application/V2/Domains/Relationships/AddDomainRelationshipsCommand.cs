/*
 * Handles a batch relationship add for one domain and branch. An empty item list is turned away
 * before any write starts. Otherwise the orchestrator runs a single domain write whose commit
 * message is built from the items, and whose body passes each item to the relationship writer
 * against the ontology of that write's persistence.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Application.V2.Domains.Relationships;

/// <summary>
/// Adds relationships to a domain in one shot over the shared batch-write lifecycle
/// (<see cref="BatchWriter"/>): every item is built by
/// <see cref="RelationshipWriter.Create"/>, then written as one domain write.
/// </summary>
public record AddDomainRelationshipsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddRelationshipRequest> Items) : ICommand<IReadOnlyList<RelationshipDefinition>>;

internal sealed class AddDomainRelationshipsCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AddDomainRelationshipsCommand, IReadOnlyList<RelationshipDefinition>>
{
    public async Task<Result<IReadOnlyList<RelationshipDefinition>>> Handle(AddDomainRelationshipsCommand request, CancellationToken ct)
    {
        // RejectEmpty yields an error for an empty list and null otherwise, so returning here
        // means the orchestrator is never called and no write is opened for nothing.
        var emptyFailure = BatchWriter.RejectEmpty(request.Items, "relationships");
        if (emptyFailure is not null) return Result.Failure<IReadOnlyList<RelationshipDefinition>>(emptyFailure);

        return await orchestrator.ExecuteDomainWriteAsync(
            request.Domain, request.Branch, request.Author,
            RelationshipBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => RelationshipWriter.Create(persistence.Ontology, request.Domain, item)),
            ct);
    }
}
