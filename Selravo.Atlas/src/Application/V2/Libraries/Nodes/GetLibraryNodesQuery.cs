/*
 * Lists the node types in a library branch's ontology through an orchestrator read. The callback
 * itself never returns a failure, because whatever GetNodeTypes returns is wrapped as a success.
 */
using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Nodes;

public record GetLibraryNodesQuery(string Library, string Branch) : IQuery<IEnumerable<NodeDefinition>>;

internal sealed class GetLibraryNodesQueryHandler : IQueryHandler<GetLibraryNodesQuery, IEnumerable<NodeDefinition>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetLibraryNodesQueryHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<IEnumerable<NodeDefinition>>> Handle(GetLibraryNodesQuery request, CancellationToken ct)
        => await _orchestrator.ExecuteLibraryReadAsync(
            request.Library, request.Branch,
            persistence => Result.Success<IEnumerable<NodeDefinition>>(persistence.Ontology.GetNodeTypes()),
            ct);
}
