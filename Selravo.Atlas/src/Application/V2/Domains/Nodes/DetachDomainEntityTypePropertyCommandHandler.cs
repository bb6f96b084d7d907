/*
 * Detaches a named property from an entity type in a domain's ontology on a branch. The command
 * record carries the target, the property and the author. The handler runs the detach inside the
 * orchestrator's domain write with a message naming both, and returns whatever Result
 * PropertyAttachmentWriter.Detach produces.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

public record DetachDomainEntityTypePropertyCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    string EntityType,
    string PropertyName
) : ICommand<NodeDefinition>;

internal sealed class DetachDomainEntityTypePropertyCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<DetachDomainEntityTypePropertyCommand, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(
        DetachDomainEntityTypePropertyCommand request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            $"Detach property {request.PropertyName} from {request.EntityType}",
            persistence => PropertyAttachmentWriter.Detach(persistence.Ontology, request.Domain, request.EntityType, request.PropertyName),
            ct);
    }
}
