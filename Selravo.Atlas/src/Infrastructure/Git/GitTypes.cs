/*
 * Immutable records carrying git results (branches, worktrees, status, commits, commit pages and
 * comparisons) with value equality; GitFileState is shared by status entries and changed-file
 * entries.
 */
namespace Selravo.Atlas.Infrastructure.Git;

public record GitBranch(string Name, bool IsCurrent, string? Upstream);

public record GitWorktree(string Path, string Branch, string Head, bool IsMain);

/// <summary>
/// HasChanges is passed in separately and is not derived from Files, so whoever builds a GitStatus
/// must keep the two consistent.
/// </summary>
public record GitStatus(IReadOnlyList<GitFileStatus> Files, bool HasChanges);
public record GitFileStatus(string Path, GitFileState State);

public record GitCommit(string Hash, string Message, string Author, DateTimeOffset Date);

public record GitCommitsPage(IReadOnlyList<GitCommit> Commits, string? NextCursor);

public record CommitChangedFile(string Path, GitFileState ChangeKind);

public record GitCompareResult(int AheadCount, int BehindCount, IReadOnlyList<CommitChangedFile> ChangedFiles);
