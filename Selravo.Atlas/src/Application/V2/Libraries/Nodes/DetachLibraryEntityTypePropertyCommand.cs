/*
 * Turns a request to remove a property from an entity type into one library write for the given
 * library, branch and author. The orchestrator supplies the persistence context to the callback,
 * and the callback hands the ontology, library and names to PropertyAttachmentWriter.Detach. The
 * handler returns whatever result the orchestrator produces.
 */
using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

public record DetachLibraryEntityTypePropertyCommand(
    string Library, string Branch, CommitIdentity Author,
    string EntityType, string PropertyName) : ICommand<NodeDefinition>;

internal sealed class DetachLibraryEntityTypePropertyCommandHandler
    : ICommandHandler<DetachLibraryEntityTypePropertyCommand, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public DetachLibraryEntityTypePropertyCommandHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(
        DetachLibraryEntityTypePropertyCommand request, CancellationToken ct)
        => await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            $"Detach property {request.PropertyName} from {request.EntityType}",
            persistence => PropertyAttachmentWriter.Detach(
                persistence.Ontology, request.Library,
                request.EntityType, request.PropertyName),
            ct);
}
