using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Patterns;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Instances;

/// <summary>
/// Batch-creates multiple instance-map definitions in a single atomic versioned commit.
/// </summary>
public record AddInstanceMapDefinitionsCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    IReadOnlyList<AddInstanceMapItem> Items) : ICommand<IReadOnlyList<InstanceMapDefinition>>;

/// <summary>
/// Command handler for <see cref="AddInstanceMapDefinitionsCommand"/>.
/// </summary>
internal sealed class AddInstanceMapDefinitionsCommandHandler : ICommandHandler<AddInstanceMapDefinitionsCommand, IReadOnlyList<InstanceMapDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    /// <summary>
    /// Initializes a new instance of the <see cref="AddInstanceMapDefinitionsCommandHandler"/> class.
    /// </summary>
    /// <param name="orchestrator">The Atlas write orchestrator.</param>
    public AddInstanceMapDefinitionsCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <summary>
    /// Creates the requested instance-map definitions and commits the result in one versioned operation.
    /// </summary>
    /// <param name="request">The batch-add-instance-map-definitions command.</param>
    /// <param name="ct">A cancellation token for the async operation.</param>
    public async Task<Result<IReadOnlyList<InstanceMapDefinition>>> Handle(AddInstanceMapDefinitionsCommand request, CancellationToken ct)
    {
        // Rejecting an empty batch here keeps the orchestrator from opening a write for nothing
        // and recording an empty commit.
        var empty = BatchWriter.RejectEmpty(request.Items, "instance map definitions");
        if (empty is not null)
        {
            return Result.Failure<IReadOnlyList<InstanceMapDefinition>>(empty);
        }

        // The orchestrator runs the delegate, commits under the given author and message, and
        // yields its result as the handler's result.
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            InstanceMapBatchCommitMessage.Add(request.Items),
            persistence => BatchWriter.Apply(
                request.Items,
                item => InstanceMapWriter.Create(persistence.Ontology, persistence.InstanceMaps, item.FileName, item.InstanceMap)),
            ct);
    }
}
