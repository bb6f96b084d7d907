namespace Selravo.Atlas.Application.Git;

/// <summary>
/// Picks the default branch of a repository from its branch names.
/// </summary>
public interface IDefaultBranchResolver
{
    /// <summary>
    /// Implementations choose the default from the supplied branch names for the given repository
    /// path.
    /// </summary>
    Task<string> ResolveAsync(string repoPath, IReadOnlyList<string> branchNames, CancellationToken ct = default);
}
