using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

/// <summary>
/// Batch-removes entity (node) types by qualified name in a single atomic versioned commit.
/// </summary>
public record RemoveDomainEntityTypesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<string> Names) : ICommand<IReadOnlyList<string>>;

/// <summary>
/// Command handler for <see cref="RemoveDomainEntityTypesCommand"/>.
/// </summary>
internal sealed class RemoveDomainEntityTypesCommandHandler : ICommandHandler<RemoveDomainEntityTypesCommand, IReadOnlyList<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    /// <summary>
    /// Initializes a new instance of the <see cref="RemoveDomainEntityTypesCommandHandler"/> class.
    /// </summary>
    /// <param name="orchestrator">The Atlas write orchestrator.</param>
    public RemoveDomainEntityTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <summary>
    /// Removes the requested entity types and commits the result in one versioned operation.
    /// </summary>
    /// <param name="request">The batch-remove-entity-types command.</param>
    /// <param name="ct">A cancellation token for the async operation.</param>
    public async Task<Result<IReadOnlyList<string>>> Handle(RemoveDomainEntityTypesCommand request, CancellationToken ct)
    {
        // An empty name list is answered with a failure before the orchestrator is called, so no
        // empty commit is ever recorded.
        var empty = BatchWriter.RejectEmpty(request.Names, "entity type names");
        if (empty is not null)
        {
            return Result.Failure<IReadOnlyList<string>>(empty);
        }

        // The commit message is built from the same names the delegate removes, so the recorded
        // commit describes exactly this batch.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            EntityTypeBatchCommitMessage.Remove(request.Names),
            persistence => BatchWriter.Apply(request.Names, name => EntityTypeWriter.Remove(persistence.Ontology, request.Domain, name)),
            ct);
    }
}
