/*
 * Fetches a single node type by name from a library branch through an orchestrator read. Inside
 * the callback, the name becomes a URI scoped to the library, and that URI is looked up in the
 * ontology. A missing node turns into a failed result instead of a null value.
 */
using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

public record GetLibraryNodeQuery(string Library, string Branch, string Name) : IQuery<NodeDefinition>;

internal sealed class GetLibraryNodeQueryHandler : IQueryHandler<GetLibraryNodeQuery, NodeDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryNodeQueryHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<NodeDefinition>> Handle(GetLibraryNodeQuery request, CancellationToken ct)
        => await _orchestrator.ExecuteLibraryReadAsync(
            request.Library, request.Branch,
            persistence =>
            {
                // Lookup is by the built URI, so the same name in two libraries resolves to
                // different nodes.
                var entityUri = UrnHelper.BuildUri(request.Library, request.Name);
                var node = persistence.Ontology.GetNodeType(entityUri);

                // The failure reports kind "Node" and the name from the request, not the built
                // URI.
                return node is null
                    ? Result.Failure<NodeDefinition>(Error.EntityNotFound("Node", request.Name))
                    : Result.Success(node);
            },
            ct);
}
