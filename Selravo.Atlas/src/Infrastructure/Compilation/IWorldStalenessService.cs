namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Staleness of cached worlds and import-chain versions (git-sync SV-contract
/// rev 4): a per-scope world is stale when its HEAD moved since its
/// <c>compiledAtSha</c>, or when ANY alias in its import chain's
/// <c>compiledAtSha</c> moved since that alias recorded it. HEAD is one git ref
/// read; per-alias comparisons are memoized across a chain walk.
/// </summary>
public interface IWorldStalenessService
{
    /// <summary>
    /// The branch's current HEAD sha (refs/heads, else the remote-tracking
    /// branch). Null when the branch doesn't resolve.
    /// </summary>
    Task<string?> ResolveHeadShaAsync(string branch, CancellationToken ct = default);

    /// <summary>
    /// True when a world should be rebuilt: <paramref name="compiledAtSha"/> is
    /// empty, differs from <paramref name="headSha"/>, or any alias re-resolves
    /// to a different <c>compiledAtSha</c> than its record. Unresolvable domains
    /// compare as-is (their record's <c>notFound</c> flag still matters to the
    /// caller's invalidation decision).
    /// </summary>
    Task<bool> IsStaleAsync(string domain, string? compiledAtSha, string headSha, CancellationToken ct = default);
}
