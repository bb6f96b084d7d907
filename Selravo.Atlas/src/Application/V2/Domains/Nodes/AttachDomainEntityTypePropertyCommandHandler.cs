/*
 * Attaches a named property to an entity type in a domain's ontology on a branch. The command
 * record carries the target, the property and the author. The handler runs the attach inside the
 * orchestrator's domain write with a message naming both, and returns whatever Result
 * PropertyAttachmentWriter.Attach produces.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

public record AttachDomainEntityTypePropertyCommand(
    string Domain,
    string Branch,
    CommitIdentity Author,
    string EntityType,
    string PropertyName
) : ICommand<NodeDefinition>;

internal sealed class AttachDomainEntityTypePropertyCommandHandler(IAtlasWriteOrchestrator orchestrator)
    : ICommandHandler<AttachDomainEntityTypePropertyCommand, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(
        AttachDomainEntityTypePropertyCommand request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            $"Attach property {request.PropertyName} to {request.EntityType}",
            persistence => PropertyAttachmentWriter.Attach(persistence.Ontology, request.Domain, request.EntityType, request.PropertyName),
            ct);
    }
}
