/*
 * Answers a query for cached compiled worlds, optionally narrowed to one branch and/or domain by
 * exact ordinal match. The handler walks the cache listing and fetches each world's details. It
 * then asks the staleness service whether the commit the world was compiled at still matches its
 * branch head. Head lookups are cached per request, so a branch with several domains is resolved
 * only once.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Worlds;

/// <summary>
/// Enumerates every world currently in the cache, optionally filtered by branch and/or domain.
/// </summary>
public record ListCompiledWorldsQuery(string? Branch, string? Domain) : IQuery<CompiledWorldsResponse>;

/// <summary>Compiled worlds discovered in the atlas world cache.</summary>
public sealed record CompiledWorldsResponse(IReadOnlyList<CompiledWorldEntry> Items);

/// <summary>One cached world and whether its compiled materialization is stale.</summary>
public sealed record CompiledWorldEntry(
    string Branch,
    string Domain,
    DateTime CompiledAt,
    int EntityCount,
    int EdgeCount,
    int ArchetypeCount,
    bool IsStale,
    string CompiledAtSha,
    string CurrentSha,
    int InstanceCount = 0,
    int PropertyCount = 0);

internal sealed class ListCompiledWorldsQueryHandler(
    IWorldCache worldCache,
    IWorldStalenessService staleness)
    : IQueryHandler<ListCompiledWorldsQuery, CompiledWorldsResponse>
{
    public async Task<Result<CompiledWorldsResponse>> Handle(ListCompiledWorldsQuery request, CancellationToken ct)
    {
        // The listing gives only branch, domain and compile time; the counts and SHAs come from
        // Get below.
        var entries = worldCache.List();
        var items = new List<CompiledWorldEntry>(entries.Count);

        // Resolve each branch head once per request.
        var headShaByBranch = new Dictionary<string, string?>(StringComparer.Ordinal);

        foreach (var (branch, domain, compiledAt) in entries)
        {
            if (request.Branch is not null && !string.Equals(branch, request.Branch, StringComparison.Ordinal))
                continue;
            if (request.Domain is not null && !string.Equals(domain, request.Domain, StringComparison.Ordinal))
                continue;

            // A listed entry for which Get returns null is left out of the response.
            var cached = worldCache.Get(branch, domain);
            if (cached is null)
                continue;

            // A null head is cached too, so a branch whose head cannot be resolved is not asked
            // about again within this request.
            if (!headShaByBranch.TryGetValue(branch, out var headSha))
            {
                headSha = await staleness.ResolveHeadShaAsync(branch, ct);
                headShaByBranch[branch] = headSha;
            }

            // Without a head SHA the world is reported stale and its CurrentSha becomes an empty
            // string.
            var isStale = headSha is null
                ? true
                : await staleness.IsStaleAsync(domain, cached.CompiledAtSha, headSha, ct);

            items.Add(new CompiledWorldEntry(
                Branch: branch,
                Domain: domain,
                CompiledAt: compiledAt,
                EntityCount: cached.EntityCount,
                EdgeCount: cached.EdgeCount,
                ArchetypeCount: cached.ArchetypeCount,
                IsStale: isStale,
                CompiledAtSha: cached.CompiledAtSha,
                CurrentSha: headSha ?? "",
                InstanceCount: cached.InstanceCount,
                PropertyCount: cached.PropertyCount));
        }

        // This always succeeds; an empty cache or filters matching nothing yield an empty Items
        // list.
        return Result.Success(new CompiledWorldsResponse(items));
    }
}
