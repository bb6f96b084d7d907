/*
 * Picks one default branch from a list. It takes the configured name if listed, then main, then
 * master, and otherwise the branch with the earliest creation time git reports.
 */
using Selravo.Atlas.Infrastructure.Git;

namespace Selravo.Atlas.Application.Git;

public sealed class DefaultBranchResolver : IDefaultBranchResolver
{
    private readonly IGitService _git;
    private readonly GitOptions _options;

    public DefaultBranchResolver(IGitService git, GitOptions options)
    {
        _git = git;
        _options = options;
    }

    public async Task<string?> ResolveAsync(string repoPath, IReadOnlyList<string> branchNames, CancellationToken ct = default)
    {
        if (branchNames.Count == 0) return null;

        if (!string.IsNullOrWhiteSpace(_options.DefaultBranch) &&
            branchNames.Contains(_options.DefaultBranch, StringComparer.Ordinal))
            return _options.DefaultBranch;

        if (branchNames.Contains("main", StringComparer.Ordinal)) return "main";
        if (branchNames.Contains("master", StringComparer.Ordinal)) return "master";

        string? oldestName = null;
        DateTimeOffset? oldestAt = null;
        // Sorting names in ordinal order first means a tie in time keeps the alphabetically
        // earlier name, because only a strictly earlier time replaces the pick.
        foreach (var name in branchNames.OrderBy(n => n, StringComparer.Ordinal))
        {
            var tip = await _git.GetBranchCreatedAtAsync(repoPath, name, ct);
            if (tip is null) continue;
            if (oldestAt is null || tip.Value < oldestAt.Value)
            {
                oldestAt = tip;
                oldestName = name;
            }
        }
        // If git reports no time for any branch, the first name in ordinal order is returned
        // instead.
        return oldestName ?? branchNames.OrderBy(n => n, StringComparer.Ordinal).First();
    }
}
