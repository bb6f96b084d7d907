/*
 * Looks up one node type by name in a domain's ontology on a branch. The query record carries the
 * domain, branch and name. Inside a read delegate, the handler resolves the name against existing
 * node URIs, then either returns the node or reports it as not found.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

public record GetDomainNodeQuery(
    string Domain,
    string Branch,
    string Name
) : IQuery<NodeDefinition>;

/// <summary>
/// Handles GetDomainNodeQuery. Routes the read through the orchestrator's
/// cached path for the (domain, branch) pair.
/// </summary>
internal sealed class GetDomainNodeQueryHandler(IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetDomainNodeQuery, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(GetDomainNodeQuery request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain, request.Branch,
            persistence =>
            {
                var allExistingUris = persistence.Ontology.GetNodeTypes().Select(n => n.Uri);
                // The name is resolved with the same helper and candidate list that node creation
                // uses for parent types.
                var resolvedName = UrnHelper.ResolveToExistingUri(request.Domain, request.Name,
                    persistence.Ontology.NodeTypeExists, allExistingUris);

                var node = persistence.Ontology.GetNodeType(resolvedName);
                // The not-found error cites the name as it was requested, not the resolved URI.
                if (node is null)
                    return Result.Failure<NodeDefinition>(
                        Error.EntityNotFound("Node", request.Name));

                return Result.Success(node);
            }, ct);
    }
}
