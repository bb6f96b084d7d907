/*
 * Turns a request to attach a property to an entity type into one library write, run by the
 * orchestrator for the given library, branch and author. The callback receives the persistence
 * context and passes its ontology, the library and both names to PropertyAttachmentWriter.Attach,
 * and the orchestrator's result is returned as is.
 */
using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

public record AttachLibraryEntityTypePropertyCommand(
    string Library, string Branch, CommitIdentity Author,
    string EntityType, string PropertyName) : ICommand<NodeDefinition>;

internal sealed class AttachLibraryEntityTypePropertyCommandHandler
    : ICommandHandler<AttachLibraryEntityTypePropertyCommand, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public AttachLibraryEntityTypePropertyCommandHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(
        AttachLibraryEntityTypePropertyCommand request, CancellationToken ct)
        => await _orchestrator.ExecuteLibraryWriteAsync(
            request.Library, request.Branch, request.Author,
            $"Attach property {request.PropertyName} to {request.EntityType}",
            persistence => PropertyAttachmentWriter.Attach(
                persistence.Ontology, request.Library,
                request.EntityType, request.PropertyName),
            ct);
}
