using MediatR;

using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Nodes;

/// <summary>
/// Lists all node definitions in a branch of a domain.
/// </summary>
public record GetDomainNodesQuery(string Domain, string Branch) : IQuery<IEnumerable<NodeDefinition>>;

/// <summary>
/// Query handler for <see cref="GetDomainNodesQuery"/>.
/// </summary>
internal sealed class GetDomainNodesQueryHandler : IQueryHandler<GetDomainNodesQuery, IEnumerable<NodeDefinition>>
{
    /// <summary>
    /// The orchestrator is used here only for reads, so this query never opens a commit and needs
    /// no author.
    /// </summary>
    private readonly IAtlasWriteOrchestrator _orchestrator;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetDomainNodesQueryHandler"/> class.
    /// </summary>
    /// <param name="orchestrator">The Atlas write orchestrator providing cached read access.</param>
    public GetDomainNodesQueryHandler(IAtlasWriteOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    /// <summary>
    /// Returns the node definitions for a domain, served from the ontology's in-memory cache.
    /// </summary>
    public Task<Result<IEnumerable<NodeDefinition>>> Handle(GetDomainNodesQuery request, CancellationToken ct) =>
        _orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain,
            request.Branch,
            persistence => Result.Success<IEnumerable<NodeDefinition>>(persistence.Ontology.GetNodeTypes().ToList()),
            ct);
}
