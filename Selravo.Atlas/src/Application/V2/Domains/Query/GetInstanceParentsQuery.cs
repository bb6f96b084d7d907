/*
 * Maps element ids to containment parents using only the compiled world's incoming-edge data. For
 * each requested id, it scans the instance's incoming neighbors alongside their edge types. It
 * records the first neighbor whose relationship type name is one of the requested containment
 * types and which has a URI. Ids that are unknown or have no matching parent are left out of the
 * result, and the handler returns synchronously through a completed task.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Resolve instances → containment parents. Pure compiled-graph
/// reads over the world's incoming neighbors and edge types — no store
/// hit.
/// </summary>
public record GetInstanceParentsQuery(
    string Branch,
    string Domain,
    IReadOnlyCollection<string> ContainmentTypes,
    IReadOnlyCollection<string> ElementIds) : IQuery<IReadOnlyDictionary<string, string>>;

internal sealed class GetInstanceParentsQueryHandler : IQueryHandler<GetInstanceParentsQuery, IReadOnlyDictionary<string, string>>
{
    private readonly IWorldCache _worldCache;

    public GetInstanceParentsQueryHandler(IWorldCache worldCache)
    {
        _worldCache = worldCache;
    }

    public Task<Result<IReadOnlyDictionary<string, string>>> Handle(GetInstanceParentsQuery request, CancellationToken ct)
    {
        var cached = _worldCache.Get(request.Branch, request.Domain);
        if (cached is null)
            return Task.FromResult(Result.Failure<IReadOnlyDictionary<string, string>>(new Error(
                "Query.NotCompiled", $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled.", ErrorType.Failure)));

        var world = cached.World;
        // The ordinal set makes type matching case-sensitive and collapses duplicate type names.
        var containmentTypes = request.ContainmentTypes.ToHashSet(StringComparer.Ordinal);
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        // With no containment types, no lookups happen and an empty map is returned as success.
        if (containmentTypes.Count > 0)
        {
            foreach (var elementId in request.ElementIds)
            {
                // Unknown ids are skipped silently instead of producing an error.
                if (!world.UriToEntityIndex.TryGetValue(elementId, out var instanceIndex))
                    continue;
                var neighbors = world.GetIncomingNeighbors(instanceIndex);
                var edgeTypes = world.GetIncomingEdgeTypes(instanceIndex);
                // The neighbor and edge-type arrays are read as parallel arrays, so index i of
                // each describes the same incoming edge.
                for (var i = 0; i < neighbors.Length; i++)
                {
                    if (!containmentTypes.Contains(world.GetRelTypeName(edgeTypes[i])))
                        continue;
                    // A matching neighbor without a URI does not end the scan; later edges are
                    // still checked.
                    if (!world.TryGetUri(neighbors[i], out var parentUri) || parentUri is null)
                        continue;
                    // The first qualifying edge wins. A repeated element id recomputes the same
                    // parent, and the indexer overwrites the entry without throwing.
                    parents[elementId] = parentUri;
                    break;
                }
            }
        }
        return Task.FromResult(Result.Success<IReadOnlyDictionary<string, string>>(parents));
    }
}
