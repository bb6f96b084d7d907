/*
 * Declares the asynchronous git operations the rest of the code relies on. Each member takes a
 * repository path first and a cancellation token last, so one service can work on many
 * repositories without keeping a current one. The members cover repository setup and config, ref
 * and commit lookup, branches, worktrees, staging and committing, merging, history paging and
 * branch comparison. Several members return nullable values or a bool, which lets a caller branch
 * on an absent or negative result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selravo.Atlas.Infrastructure.Git;

public interface IGitService
{
    Task InitAsync(string repoPath, CancellationToken ct = default);
    Task<bool> IsRepositoryAsync(string path, CancellationToken ct = default);

    Task SetConfigAsync(string repoPath, string key, string value, CancellationToken ct = default);

    /// <summary>
    /// Returns the SHA as a non-nullable string, unlike TryResolveObjectIdAsync below, which
    /// returns a nullable id for one path inside a commit.
    /// </summary>
    Task<string> ResolveCommitShaAsync(string repoPath, string branchOrRef, CancellationToken ct = default);

    Task<string> GetMergeBaseAsync(string repoPath, string baseRef, string headRef, CancellationToken ct = default);

    Task<string?> TryResolveObjectIdAsync(string repoPath, string commitSha, string relativePath, CancellationToken ct = default);

    Task<IReadOnlyList<GitBranch>> GetBranchesAsync(string repoPath, CancellationToken ct = default);

    /// <summary>
    /// The ancestor comes first and the descendant second; swapping them asks the reverse question.
    /// </summary>
    Task<bool> IsAncestorAsync(string repoPath, string ancestorRef, string descendantRef, CancellationToken ct = default);

    Task ResetHardAsync(string repoPath, string? toRef = null, CancellationToken ct = default);

    Task CleanUntrackedAsync(string repoPath, CancellationToken ct = default);

    Task<System.DateTimeOffset?> GetBranchCreatedAtAsync(string repoPath, string branchName, CancellationToken ct = default);

    Task CreateBranchAsync(string repoPath, string branchName, string? fromRef = null, CancellationToken ct = default);

    Task DeleteBranchAsync(string repoPath, string branchName, bool force = false, CancellationToken ct = default);

    /// <summary>
    /// This overload takes only the new name; the overload below also names the branch being
    /// renamed.
    /// </summary>
    Task RenameBranchAsync(string repoPath, string newName, CancellationToken ct = default);

    Task RenameBranchAsync(string repoPath, string oldName, string newName, CancellationToken ct = default);

    Task<string> GetCurrentBranchAsync(string repoPath, CancellationToken ct = default);

    Task MoveHeadAsync(string repoPath, string branchName, CancellationToken ct = default);

    Task<IReadOnlyList<GitWorktree>> GetWorktreesAsync(string repoPath, CancellationToken ct = default);

    Task<string?> AddWorktreeAsync(string repoPath, string worktreePath, string branchName, CancellationToken ct = default);

    Task RemoveWorktreeAsync(string repoPath, string worktreePath, bool force = false, CancellationToken ct = default);

    Task PruneWorktreesAsync(string repoPath, CancellationToken ct = default);

    Task<GitStatus> GetStatusAsync(string repoPath, CancellationToken ct = default);

    Task StageAllAsync(string repoPath, CancellationToken ct = default);

    Task StageAllExceptDeletionsAsync(string repoPath, CancellationToken ct = default);

    Task StageAsync(string repoPath, IEnumerable<string> paths, CancellationToken ct = default);

    Task<string> CommitAsync(string repoPath, string message, string? author = null, CancellationToken ct = default);

    Task<bool> UntrackIfTrackedAsync(string repoPath, string relativePath, CancellationToken ct = default);

    Task<GitMergeResult> MergeAsync(string repoPath, string sourceBranch, string? author = null, CancellationToken ct = default);

    /// <summary>
    /// limit defaults to 10 when the caller gives none.
    /// </summary>
    Task<IReadOnlyList<GitCommit>> GetLogAsync(string repoPath, int limit = 10, CancellationToken ct = default);

    Task<int> GetCommitCountAsync(string repoPath, string branch, CancellationToken ct = default);

    /// <summary>
    /// limit and the nullable cursor page through one branch's commits; passing a null cursor asks
    /// for a page with no starting position.
    /// </summary>
    Task<GitCommitsPage> GetBranchCommitsAsync(string repoPath, string branch, int limit, string? cursor, CancellationToken ct = default);

    Task<IReadOnlyList<CommitChangedFile>> GetCommitChangedFilesAsync(string repoPath, string commitSha, CancellationToken ct = default);

    Task<GitCompareResult> CompareBranchesAsync(string repoPath, string baseRef, string headRef, CancellationToken ct = default);
}
