using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

/// <summary>
/// Batch-updates multiple entity (node) types by qualified name in a single atomic versioned
/// commit.
/// </summary>
public record UpdateDomainEntityTypesCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<EntityTypeUpdateItem> Items) : ICommand<IReadOnlyList<NodeDefinition>>;

/// <summary>
/// Command handler for <see cref="UpdateDomainEntityTypesCommand"/>.
/// </summary>
internal sealed class UpdateDomainEntityTypesCommandHandler : ICommandHandler<UpdateDomainEntityTypesCommand, IReadOnlyList<NodeDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateDomainEntityTypesCommandHandler"/> class.
    /// </summary>
    /// <param name="orchestrator">The Atlas write orchestrator.</param>
    public UpdateDomainEntityTypesCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <summary>
    /// Updates the requested entity types and commits the result in one versioned operation.
    /// </summary>
    /// <param name="request">The batch-update-entity-types command.</param>
    /// <param name="ct">A cancellation token for the async operation.</param>
    public async Task<Result<IReadOnlyList<NodeDefinition>>> Handle(UpdateDomainEntityTypesCommand request, CancellationToken ct)
    {
        // Validation comes first and returns early, so an empty item list never reaches the
        // orchestrator or produces a commit.
        var empty = BatchWriter.RejectEmpty(request.Items, "entity types");
        if (empty is not null)
        {
            return Result.Failure<IReadOnlyList<NodeDefinition>>(empty);
        }

        // The author and domain message are passed together so that the whole batch is stored as
        // one versioned commit under that identity.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            EntityTypeBatchCommitMessage.Update(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => EntityTypeWriter.Update(persistence.Ontology, request.Domain, item.Name, item.Update)),
            ct);
    }
}
