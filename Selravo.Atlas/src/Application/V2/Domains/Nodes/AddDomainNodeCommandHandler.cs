/*
 * Creates a new entity node type in a domain's ontology on a given branch. The handler gives the
 * orchestrator a message naming the node and a delegate. Inside that delegate the node's full URI
 * is built and checked, its parent type is resolved, and only then is the node added and returned.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

/// <summary>
/// Handles AddDomainNodeCommand.
/// Uses AtlasWriteOrchestrator.ExecuteDomainWriteAsync to isolate the operation.
/// </summary>
internal sealed class AddDomainNodeCommandHandler(IAtlasWriteOrchestrator orchestrator) : ICommandHandler<AddDomainNodeCommand, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(AddDomainNodeCommand request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteDomainWriteAsync(
            request.Domain,
            request.Branch,
            request.Author,
            $"Add node {request.Node.Name}",
            persistence =>
            {
                var fullUri = UrnHelper.BuildUri(request.Domain, request.Node.Name);

                // Refuse to create a Node whose URI is already used by
                // another kind (Attribute or Relationship).
                var collision = KeyCollisionGuard.CrossKind(
                    persistence.Ontology, fullUri,
                    creatingKind: "Type", errorPrefix: "Node", verb: "create");
                // A clash with another kind is reported before the same-kind duplicate check, so
                // such a URI yields this error rather than Node.AlreadyExists.
                if (collision is not null) return Result.Failure<NodeDefinition>(collision);

                if (persistence.Ontology.NodeTypeExists(fullUri))
                    return Result.Failure<NodeDefinition>(
                        new Error("Node.AlreadyExists",
                            $"Node '{request.Node.Name}' already exists", ErrorType.Conflict));

                // Every existing node type URI is a candidate when matching the requested parent.
                // Select is deferred, so these URIs are read only when the resolver enumerates
                // them.
                var allTargetTypeUris = persistence.Ontology.GetNodeTypes()
                    .Select(n => n.Uri);
                var resolvedParentUri = UrnHelper.ResolveToExistingUri(
                    request.Domain, request.Node.ParentType,
                    persistence.Ontology.NodeTypeExists, allTargetTypeUris);

                // A new node always starts with no properties, no source library and the Entity
                // kind; properties can be added afterwards with the attach command.
                var node = new NodeDefinition(
                    Uri: fullUri,
                    Label: request.Node.Label,
                    Comment: request.Node.Comment,
                    ParentType: resolvedParentUri,
                    Properties: [],
                    SourceLibrary: null,
                    Kind: NodeKind.Entity);

                // The ontology is changed only after every check has passed, so any failure above
                // returns without touching it.
                persistence.Ontology.AddNodeType(node);
                return Result.Success(node);
            },
            ct);
    }
}
