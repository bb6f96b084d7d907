/*
 * Reports the state of a domain's compiled world on a branch: counts read from the world cache,
 * plus whether that world lags the branch head. Nothing is compiled here; a missing cache entry
 * yields a NotFound failure that points the caller to the build endpoint.
 */
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Compilation;

public record GetWorldStatusQuery(string Domain, string Branch) : IQuery<WorldStatus>;

public record WorldStatus(
    int InstanceCount,
    int EntityCount,
    int EdgeCount,
    int ArchetypeCount,
    DateTime CompiledAt,
    bool IsStale,
    string CompiledAtSha,
    string CurrentSha,
    int PropertyCount = 0);

internal sealed class GetWorldStatusQueryHandler : IQueryHandler<GetWorldStatusQuery, WorldStatus>
{
    private readonly IWorldCache _worldCache;
    private readonly IWorldStalenessService _staleness;

    public GetWorldStatusQueryHandler(IWorldCache worldCache, IWorldStalenessService staleness)
    {
        _worldCache = worldCache;
        _staleness = staleness;
    }

    public async Task<Result<WorldStatus>> Handle(GetWorldStatusQuery request, CancellationToken ct)
    {
        // The cache is keyed branch first, then domain.
        var cached = _worldCache.Get(request.Branch, request.Domain);
        if (cached == null)
        {
            return Result.Failure<WorldStatus>(new Error(
                $"World.NotCompiled",
                $"Domain '{request.Domain}' on branch '{request.Branch}' has not been compiled. Use PUT .../world to build.",
                ErrorType.NotFound));
        }
        var headSha = await _staleness.ResolveHeadShaAsync(request.Branch, ct);
        // An unresolvable head counts as stale without consulting the staleness service; otherwise
        // the service compares the compiled SHA with the head.
        var isStale = headSha == null || await _staleness.IsStaleAsync(request.Domain, cached.CompiledAtSha, headSha, ct);
        // CurrentSha is empty when the head could not be resolved.
        var result = new WorldStatus(cached.InstanceCount, cached.EntityCount, cached.EdgeCount, cached.ArchetypeCount,
            cached.CompiledAt, isStale, cached.CompiledAtSha, headSha ?? "", cached.PropertyCount);
        return Result.Success(result);
    }
}
