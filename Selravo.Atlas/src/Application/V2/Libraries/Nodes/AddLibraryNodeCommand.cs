using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

/// <summary>
/// Single-item node add.
/// </summary>
///
/// <remarks>
/// One node. No properties, no attachments — just a primitive type
/// declaration under an existing parent. Use
/// <see cref="AddLibraryEntityTypesCommand"/> for the full entity-type add
/// with attachments.
/// </remarks>
public record AddLibraryNodeCommand(
    string Library,
    string Branch,
    CommitIdentity Author,
    AddNodeRequest Node
) : ICommand<NodeDefinition>;

/// <summary>
/// Single-item node-add handler.
/// <para>
/// Delegates the persist+commit lifecycle to <see cref="IAtlasWriteOrchestrator"/>.
/// </para>
/// </summary>
internal sealed class AddLibraryNodeCommandHandler : ICommandHandler<AddLibraryNodeCommand, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public AddLibraryNodeCommandHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<Result<NodeDefinition>> Handle(AddLibraryNodeCommand request, CancellationToken ct)
    {
        // The commit message is built from the requested name before any checks run, so it names
        // the node even when the add is refused.
        return await _orchestrator.ExecuteLibraryWriteAsync<NodeDefinition>(
            request.Library,
            request.Branch,
            request.Author,
            $"Add node {request.Node.Name}",
            persistence =>
            {
                // The node URI is built from the library and the plain name, and every later
                // existence and collision check runs against this URI.
                var uri = UrnHelper.BuildUri(request.Library, request.Node.Name);
                // Cross-kind: the Type being added is a Node over this key — a
                // Property already holding it must not be created as a Node too.
                var crossKind = KeyCollisionGuard.CrossKind(persistence.Ontology, uri, "Type", "Node", "create");
                // The cross-kind check runs before the same-kind check, so a name already held by
                // another kind reports that collision and not "already exists".
                if (crossKind is not null)
                    return Result.Failure<NodeDefinition>(crossKind);
                // A name that already exists as a node type is refused as a Conflict rather than
                // replacing the existing node.
                if (persistence.Ontology.NodeTypeExists(uri))
                    return Result.Failure<NodeDefinition>(new Error("Node.AlreadyExists", $"Node '{request.Node.Name}' already exists", ErrorType.Conflict));

                // The parent is resolved against the node types already in the ontology, so the
                // new node can only attach under an existing parent.
                var resolvedParentType = UrnHelper.ResolveToExistingUri(request.Library, request.Node.ParentType, persistence.Ontology.NodeTypeExists,
                    persistence.Ontology.GetNodeTypes().Select(n => n.Uri));
                // The node is created with no properties, a null slot and the Entity kind;
                // properties and attachments are not set by this command.
                var node = new NodeDefinition(
                    uri,
                    request.Node.Label,
                    request.Node.Comment,
                    resolvedParentType,
                    Array.Empty<PropertyDefinition>(),
                    null,
                    NodeKind.Entity);
                persistence.Ontology.AddNodeType(node);

                return Result.Success(node);
            },
            ct);
    }
}
