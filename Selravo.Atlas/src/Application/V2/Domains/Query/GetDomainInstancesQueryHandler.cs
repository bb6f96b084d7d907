using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Shared.Model;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Query;

/// <summary>
/// Lists instances from the compiled world cache only; a domain that has no cache entry for the
/// branch fails with NotFound.
/// </summary>
internal sealed class GetDomainInstancesQueryHandler : IQueryHandler<GetDomainInstancesQuery, DomainInstancesResponse>
{
    private readonly IWorldCache _worldCache;

    public GetDomainInstancesQueryHandler(IWorldCache worldCache)
    {
        _worldCache = worldCache;
    }

    public Task<Result<DomainInstancesResponse>> Handle(
        GetDomainInstancesQuery request,
        CancellationToken ct)
    {
        var cached = _worldCache.Get(request.Branch, request.Domain);
        if (cached is null)
        {
            // Synchronous work wrapped in a completed task; the cancellation token is never
            // checked during the scan.
            return Task.FromResult(Result.Failure<DomainInstancesResponse>(new Error(
                "Query.NotCompiled",
                $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled.",
                ErrorType.NotFound)));
        }

        var world = cached.World;
        var candidateArchIds = BuildCandidateSet(world, request.TypeUri, request.ExactType);

        // Rel archetypes represent edges, not instances; they're excluded from the instance list.
        var relTypeNames = new HashSet<string>(world.RelTypeNames, StringComparer.Ordinal);

        var matched = new List<InstanceRecord>();
        // Entity ids are scanned in order, so the page contents follow entity id order.
        for (var eid = 0; eid < world.EntityCount; eid++)
        {
            var archId = world.GetArchetypeId(eid);
            if (!candidateArchIds.Contains(archId)) continue;

            var archetype = world.GetArchetypeById(archId);
            if (!IsCandidateNodeArchetype(archetype.Name, relTypeNames)) continue;
            // Entities without a URI cannot be addressed by a row, so they are dropped before
            // counting.
            if (!world.TryGetUri(eid, out var uri) || uri is null) continue;

            // Roots filter keeps only entities with no incoming edges; a null or false Roots keeps
            // everything.
            if (request.Roots == true && world.GetInDegree(eid) > 0) continue;

            var label = ExtractLabel(uri);
            matched.Add(new InstanceRecord(uri, archetype.Name, label));
        }

        // Page and size below 1 clamp to 1. Example: page 3, size 50 skips 100 and returns rows
        // 101 to 150, or an empty list past the end.
        var page = Math.Max(1, request.Page ?? 1);
        var pageSize = Math.Max(1, request.PageSize ?? 100);
        // TotalCount is taken before paging so clients can compute the page count.
        var totalCount = matched.Count;
        var skip = (page - 1) * pageSize;
        var paged = matched.Skip(skip).Take(pageSize).ToList();

        var response = new DomainInstancesResponse(paged, totalCount, page, pageSize);
        return Task.FromResult(Result.Success(response));
    }

    /// <summary>
    /// Build the set of archetype IDs to match against, based on the request's type filter.
    /// Null TypeUri = all archetypes. Otherwise resolve the root type and include its subtree
    /// (or just itself if exactType = true).
    /// </summary>
    private static HashSet<int> BuildCandidateSet(World world, string? typeUri, bool exactType)
    {
        if (typeUri is null)
        {
            var all = new HashSet<int>();
            foreach (var (_, archetype) in world.Archetypes) all.Add(archetype.Id);
            return all;
        }

        var rootArch = world.FindArchetypeByLabel(typeUri);
        // An unknown type yields an empty set, so the query succeeds with zero items rather than
        // failing.
        if (rootArch is null) return new HashSet<int>(); // type not in this domain

        if (exactType)
        {
            return new HashSet<int> { rootArch.Id };
        }

        // The subtree is taken to include the root itself, with each match reporting its leaf
        // archetype name.
        var subtree = world.GetSubclassSubtree(rootArch.Id);
        var set = new HashSet<int>(subtree.Count);
        foreach (var arch in subtree) set.Add(arch.Id);
        return set;
    }

    /// <summary>
    /// True if the archetype is a node-kind archetype (not an edge).
    /// </summary>
    private static bool IsCandidateNodeArchetype(string archetypeName, HashSet<string> relTypeNames)
        => WorldInstanceCount.IsCandidateNodeArchetype(archetypeName, relTypeNames);

    /// <summary>
    /// Extracts the part after the last ':' of a URI as a display label; null if the URI has no ':'.
    /// </summary>
    private static string? ExtractLabel(string uri)
    {
        var idx = uri.LastIndexOf(':');
        return idx < 0 ? null : uri[(idx + 1)..];
    }
}
