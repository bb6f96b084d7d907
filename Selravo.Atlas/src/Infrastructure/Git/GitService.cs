using System.Text.Json;
using System.Text.Json.Nodes;
using AsyncKeyedLock;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Infrastructure.Commissioning;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Git service implementation using CliWrap to execute git commands.
/// </summary>
public class GitService : IGitService
{
    private readonly ILogger<GitService> _logger;
    /// <summary>
    /// Locks are keyed by the exact repoPath string, so two spellings of the same directory
    /// (relative versus absolute, or a trailing slash) get separate locks and are not serialized
    /// against each other. The lock is not re-entrant: code that holds it must call ExecuteGitAsync
    /// directly, never another locking method of this class, or it waits on itself.
    /// </summary>
    private readonly AsyncKeyedLocker<string> _repoLock = new(o =>
    {
        o.PoolSize = 20;
        o.PoolInitialFill = 1;
    });

    public GitService(ILogger<GitService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Test-only seam: acquires the per-repo <see cref="AsyncKeyedLocker{TKey}"/> lock for
    /// <paramref name="repoPath"/>, mimicking what a bare (non-composite) mutating
    /// <see cref="IGitService"/> method does internally. Lets characterization tests wedge the
    /// per-repo semaphore deterministically (e.g. to prove a git health probe is wall-clock-bounded
    /// and does not take this lock) without racing a concurrent real git command.
    /// </summary>
    internal async Task<IDisposable> AcquireRepoLockForTestAsync(string repoPath, CancellationToken ct = default)
        => await _repoLock.LockAsync(repoPath, ct);

    public async Task InitAsync(string repoPath, CancellationToken ct = default)
    {
        // The directory is created inside the lock, before the first git command, because "git -C"
        // fails on a path that does not exist.
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // Init must happen in the context of the target repo path.
        // GitCommandLine.Create uses `git -C <path>`, which fails when <path> does not yet exist,
        // so ensure the directory is present before running the FIRST git command against it.
        Directory.CreateDirectory(repoPath);
        await ExecuteGitAsync(repoPath, ["init"], ct);
        _logger.LogInformation("Initialized Git repository at {Path}", repoPath);
    }

    public async Task SetConfigAsync(string repoPath, string key, string value, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // Write the config key into the repo-local .git/config (no --global, no --system).
        await ExecuteGitAsync(repoPath, ["config", key, value], ct);
        _logger.LogInformation("Set git config {Key}={Value} in {Repo}", key, value, repoPath);
    }

    public async Task<bool> IsRepositoryAsync(string path, CancellationToken ct = default)
    {
        if (!Directory.Exists(path)) return false;

        try
        {
            // rev-parse --show-prefix returns the path prefix of the current working directory
            // relative to the repository root. For the repository root itself it prints an empty
            // string, while a subdirectory within a repository prints a non-empty path like "dir/".
            // Therefore if --show-prefix succeeds and outputs an empty string, `path` is the repo root.
            var result = await ExecuteGitAsync(path, ["rev-parse", "--show-prefix"], ct);
            // An empty prefix means repoPath is the root. Any git failure, including a path
            // outside any repository, falls to the catch and returns false.
            return string.IsNullOrEmpty(result.StandardOutput.Trim());
        }
        catch { return false; }
    }

    public async Task<string?> ResolveCommitShaAsync(string repoPath, string branchOrRef, CancellationToken ct = default)
    {
        // This bypasses ExecuteGitAsync so that a non-zero exit does not throw. "^{commit}" peels
        // an annotated tag to the commit it points at. No repo lock is taken here.
        var result = await GitCommandLine.Create(repoPath,
                ["rev-parse", "--verify", $"{branchOrRef}^{{commit}}"])
            .ExecuteBufferedAsync(ct);

        if (result.ExitCode == 0)
        {
            return result.StandardOutput.Trim();
        }

        // A failed lookup is a missing ref (null) only when repoPath is a repository root.
        // Otherwise it throws, and that includes a subdirectory inside a repository, because
        // IsRepositoryAsync returns false there.
        if (!await IsRepositoryAsync(repoPath, ct))
        {
            var detail = !string.IsNullOrEmpty(result.StandardError) ? result.StandardError : result.StandardOutput;
            throw new GitException(
                $"Not a Git repository: {repoPath}. {detail}".Trim(), result.ExitCode);
        }

        return null;
    }

    /// <inheritdoc />
    public async Task<string?> GetMergeBaseAsync(string repoPath, string baseRef, string headRef, CancellationToken ct = default)
    {
        var result = await GitCommandLine.Create(repoPath, ["merge-base", baseRef, headRef])
            .ExecuteBufferedAsync(ct);

        if (result.ExitCode == 0)
        {
            // stdout holds the 40-char SHA of the nearest common ancestor.
            return result.StandardOutput.Trim();
        }

        if (!await IsRepositoryAsync(repoPath, ct))
        {
            var detail = !string.IsNullOrEmpty(result.StandardError) ? result.StandardError : result.StandardOutput;
            throw new GitException(
                $"Not a Git repository: {repoPath}. {detail}".Trim(), result.ExitCode);
        }

        return null; // no common ancestor between the refs
    }

    public async Task<string?> TryResolveObjectIdAsync(
        string repoPath,
        string commitSha,
        string relativePath,
        CancellationToken ct = default)
    {
        var result = await GitCommandLine.Create(
                repoPath,
                ["rev-parse", "--verify", "--quiet", $"{commitSha}:{relativePath}"])
            .ExecuteBufferedAsync(ct);

        // "--quiet" keeps a missing commit or path silent. Both give null, never an exception.
        return result.ExitCode == 0 ? result.StandardOutput.Trim() : null;
    }

    public async Task<IReadOnlyList<GitBranch>> GetBranchesAsync(string repoPath, CancellationToken ct = default)
    {
        // Even read-only listings take the repo lock, so they never observe a half-finished
        // mutation made through this class.
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var result = await ExecuteGitAsync(repoPath,
            ["branch", "-a", "--format=%(refname:short)|%(HEAD)|%(upstream:short)"], ct);
        var branches = new List<GitBranch>();

        foreach (var line in result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('|');
            if (parts.Length >= 2)
            {
                var name = parts[0].Trim();
                var isCurrent = parts[1].Trim() == "*";
                var upstream = parts.Length > 2 && !string.IsNullOrEmpty(parts[2]) ? parts[2].Trim() : null;
                branches.Add(new GitBranch(name, isCurrent, upstream));
            }
        }

        return branches;
    }

    /// <summary>
    /// Returns true when <paramref name="ancestorRef"/> is an ancestor of (or equal to)
    /// <paramref name="descendantRef"/>.
    /// </summary>
    public async Task<bool> IsAncestorAsync(string repoPath, string ancestorRef, string descendantRef, CancellationToken ct = default)
    {
        // Every non-zero exit reads as "not an ancestor", including an unknown ref or a path that
        // is not a repository.
        var result = await GitCommandLine.Create(repoPath, ["merge-base", "--is-ancestor", ancestorRef, descendantRef])
            .ExecuteBufferedAsync(ct);
        return result.ExitCode == 0;
    }

    /// <summary>
    /// Moves the current branch HEAD to <paramref name="toRef"/> and updates the working tree.
    /// </summary>
    public async Task ResetHardAsync(string repoPath, string? toRef = null, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var args = new List<string> { "reset", "--hard" };
        // Without toRef, git resets to HEAD, discarding staged and unstaged changes to tracked
        // files.
        if (!string.IsNullOrEmpty(toRef)) args.Add(toRef);
        await ExecuteGitAsync(repoPath, args, ct);
        _logger.LogDebug("Reset --hard {Repo} to {Ref}", repoPath, toRef ?? "HEAD");
    }

    /// <summary>
    /// Removes untracked files and directories from the working tree (<c>git clean -fd</c>).
    /// </summary>
    public async Task CleanUntrackedAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // "-fd" removes untracked directories too. Ignored files stay, because "-x" is not passed.
        await ExecuteGitAsync(repoPath, ["clean", "-fd"], ct);
        _logger.LogDebug("Cleaned untracked files in {Repo}", repoPath);
    }

    /// <summary>
    /// Example: an oldest reflog line "refs/heads/main@{1700000000}" gives open at the "@{", and
    /// the slice between open+2 and "}" is "1700000000", parsed as epoch seconds.
    /// </summary>
    public async Task<DateTimeOffset?> GetBranchCreatedAtAsync(string repoPath, string branchName, CancellationToken ct = default)
    {
        // The reflog ("git log -g") lists the oldest entry last; with --date=unix its selector carries
        // the epoch second the branch was created in this clone. Local refs only — a remote-tracking
        // branch has no reflog until it is fetched.
        var result = await GitCommandLine
            .Create(repoPath, ["log", "-g", "--format=%gd", "--date=unix", $"refs/heads/{branchName}"])
            .ExecuteBufferedAsync(ct);

        // An unknown branch, or a repository without a reflog for it, yields null rather than an
        // exception.
        if (result.ExitCode != 0)
        {
            return null;
        }

        // The reflog is listed newest first, so the last line is the oldest entry.
        var oldestEntry = result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        if (oldestEntry is null)
        {
            return null;
        }

        // Shape is refs/heads/<branch>@{<unix-epoch>}
        var open = oldestEntry.IndexOf("@{", StringComparison.Ordinal);
        var close = open >= 0 ? oldestEntry.IndexOf('}', open + 2) : -1;
        if (open < 0 || close < 0)
        {
            return null;
        }

        return long.TryParse(oldestEntry[(open + 2)..close], out var epoch)
            ? DateTimeOffset.FromUnixTimeSeconds(epoch)
            : null;
    }

    public async Task CreateBranchAsync(string repoPath, string branchName, string? fromRef = null, CancellationToken ct = default)
    {
        // Checked before taking the lock, so a rejected name never waits on other repo work.
        if (branchName.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Cannot create a branch named 'HEAD' as it conflicts with Git's internal pointers.", nameof(branchName));
        }

        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var args = new List<string> { "branch", branchName };
        // A null fromRef branches from the current HEAD.
        if (fromRef != null) args.Add(fromRef);
        await ExecuteGitAsync(repoPath, args, ct);
        _logger.LogInformation("Created branch {Branch} in {Repo}", branchName, repoPath);
    }

    public async Task DeleteBranchAsync(string repoPath, string branchName, bool force = false, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var flag = force ? "-D" : "-d";
        await ExecuteGitAsync(repoPath, ["branch", flag, branchName], ct);
        _logger.LogInformation("Deleted branch {Branch} in {Repo}", branchName, repoPath);
    }

    public async Task RenameBranchAsync(string repoPath, string newName, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // "-M" renames the checked-out branch and overwrites a branch that already has newName.
        await ExecuteGitAsync(repoPath, ["branch", "-M", newName], ct);
        _logger.LogInformation("Renamed current branch to {Branch} in {Repo}", newName, repoPath);
    }

    public async Task RenameBranchAsync(string repoPath, string oldName, string newName, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // `git branch -m <old> <new>` renames exactly the named branch, without requiring it to
        // be checked out.
        await ExecuteGitAsync(repoPath, ["branch", "-m", oldName, newName], ct);
        _logger.LogInformation("Renamed branch {OldName} to {NewName} in {Repo}", oldName, newName, repoPath);
    }

    public async Task<string> GetCurrentBranchAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var result = await ExecuteGitAsync(repoPath, ["rev-parse", "--abbrev-ref", "HEAD"], ct);
        return result.StandardOutput.Trim();
    }

    public async Task MoveHeadAsync(string repoPath, string branchName, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // Only the HEAD symref is rewritten. The index and working tree are left as they are, and
        // the branch does not need to exist yet.
        await ExecuteGitAsync(repoPath, ["symbolic-ref", "HEAD", $"refs/heads/{branchName}"], ct);
        _logger.LogInformation("Moved HEAD to branch {Branch} in {Repo}", branchName, repoPath);
    }

    public async Task<IReadOnlyList<GitWorktree>> GetWorktreesAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var result = await ExecuteGitAsync(repoPath, ["worktree", "list", "--porcelain"], ct);
        var worktrees = new List<GitWorktree>();

        string? path = null;
        string? head = null;
        string? branch = null;
        // The first "worktree" block in porcelain output is the main worktree. Every later one is
        // linked.
        bool isMain = true;

        foreach (var line in result.StandardOutput.Split('\n'))
        {
            if (line.StartsWith("worktree "))
            {
                if (path != null)
                {
                    // A detached worktree has no "branch" line, so it is reported as "HEAD". A
                    // block without a "HEAD" line gets an empty SHA.
                    worktrees.Add(new GitWorktree(path, branch ?? "HEAD", head ?? "", isMain));
                    isMain = false;
                }
                path = line[9..].Trim();
                head = null;
                branch = null;
            }
            else if (line.StartsWith("HEAD "))
            {
                head = line[5..].Trim();
            }
            else if (line.StartsWith("branch "))
            {
                // Replace removes every "refs/heads/" occurrence, not only the leading prefix.
                branch = line[7..].Trim().Replace("refs/heads/", "");
            }
        }

        // The last block has no following "worktree" line to flush it, so it is added here.
        if (path != null)
        {
            worktrees.Add(new GitWorktree(path, branch ?? "HEAD", head ?? "", isMain));
        }

        return worktrees;
    }

    public async Task<string> AddWorktreeAsync(string repoPath, string worktreePath, string branchName, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        await ExecuteGitAsync(repoPath, ["worktree", "add", worktreePath, branchName], ct);
        _logger.LogInformation("Added worktree at {Path} for branch {Branch}", worktreePath, branchName);
        return worktreePath;
    }

    public async Task RemoveWorktreeAsync(string repoPath, string worktreePath, bool force = false, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var args = new List<string> { "worktree", "remove", worktreePath };
        if (force)
        {
            // Add a second --force to override admin locks
            args.Add("--force");
            // A single --force removes a dirty worktree; the second is needed to remove a locked
            // one.
            args.Add("--force");
        }
            
        await ExecuteGitAsync(repoPath, args, ct);
        _logger.LogInformation("Removed worktree at {Path}", worktreePath);
    }

    public async Task PruneWorktreesAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        await ExecuteGitAsync(repoPath, ["worktree", "prune"], ct);

        // After pruning, check for worktrees that are locked and whose directory is deleted.
        // Git prune does not remove locked entries.
        var result = await ExecuteGitAsync(repoPath, ["worktree", "list", "--porcelain"], ct);
        string? path = null;
        foreach (var line in result.StandardOutput.Split('\n'))
        {
            if (line.StartsWith("worktree "))
            {
                path = line[9..].Trim();
            }
            else if (line.StartsWith("locked") && path != null)
            {
                // A linked worktree's ".git" is a file pointing back to the repository, so a
                // missing directory or a missing ".git" file marks the entry as stale.
                if (IsInvalidWorktree(path))
                {
                    // Unlock so that the following prune can remove the entry
                    try
                    {
                        await ExecuteGitAsync(repoPath, ["worktree", "unlock", path], ct);
                    }
                    catch (GitException)
                    {
                        // Ignore failures for individual entries
                    }
                }
            }
        }

        // Run prune one more time to clean up any entries we just unlocked.
        await ExecuteGitAsync(repoPath, ["worktree", "prune"], ct);

        _logger.LogDebug("Pruned stale worktrees in {Repo}", repoPath);
    }

    private static bool IsInvalidWorktree(string worktreePath)
    {
        return !Directory.Exists(worktreePath) ||
               !File.Exists(Path.Combine(worktreePath, ".git"));
    }

    public async Task<GitStatus> GetStatusAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var result = await ExecuteGitAsync(repoPath, ["status", "--porcelain"], ct);
        var files = new List<GitFileStatus>();

        // Porcelain status line format: XY<space>path, where X is the staging (index) column and
        // Y is the worktree column; ' ' means "unmodified" in that column.
        foreach (var line in result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length >= 3)
            {
                // The 2-char status code is at the start, then the delimiter space, then the path.
                var status = line[..2];
                var path = line[3..];
                // XY is trimmed first, so " M" and "M " both read as "M". Pairs not listed, such
                // as "AM" or "RM", fall to Modified. For a rename the path keeps the whole "old ->
                // new" text.
                var state = status.Trim() switch
                {
                    "M" or "MM" => GitFileState.Modified,
                    "A" => GitFileState.Added,
                    "D" => GitFileState.Deleted,
                    "R" => GitFileState.Renamed,
                    "??" => GitFileState.Untracked,
                    _ => GitFileState.Modified
                };
                files.Add(new GitFileStatus(path, state));
            }
        }

        // The second argument is true exactly when at least one status line was parsed.
        return new GitStatus(files, files.Count > 0);
    }

    public async Task StageAllAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        await ExecuteGitAsync(repoPath, ["add", "-A"], ct);
    }

    public async Task StageAllExceptDeletionsAsync(string repoPath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // --ignore-removal forces 'add' to leave existing deletions in the worktree un-staged,
        // while still re-adding any other modifications or new files.
        await ExecuteGitAsync(repoPath, ["add", "--ignore-removal", "."], ct);
    }

    public async Task StageAsync(string repoPath, IEnumerable<string> paths, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // "--" makes every entry a path, even one that starts with "-".
        var args = new List<string> { "add", "--" };
        args.AddRange(paths);
        await ExecuteGitAsync(repoPath, args, ct);
    }

    public async Task<string> CommitAsync(string repoPath, string message, string? author = null, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        Dictionary<string, string>? env = null;
        if (author != null)
        {
            // Format: "Name <email>"
            var name = author.Split('<')[0].Trim();
            var email = author.Contains('<') ? author.Split('<')[1].TrimEnd('>') : $"{author}@atlas.local";

            env = new Dictionary<string, string>
            {
                { "GIT_AUTHOR_NAME", name },
                { "GIT_AUTHOR_EMAIL", email },
                { "GIT_COMMITTER_NAME", name },
                { "GIT_COMMITTER_EMAIL", email }
            };
        }

        var args = new List<string> { "commit", "-m", message };
        await ExecuteGitAsync(repoPath, args, ct, env);

        // Get the commit hash
        var hashResult = await ExecuteGitAsync(repoPath, ["rev-parse", "HEAD"], ct);
        var hash = hashResult.StandardOutput.Trim();

        _logger.LogInformation("Created commit {Hash} in {Repo}", hash[..7], repoPath);
        return hash;
    }

    public async Task<bool> UntrackIfTrackedAsync(string repoPath, string relativePath, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // "git ls-files -- <path>" lists the paths of <path> currently present in the index
        // (nothing for an untracked path, or once it was already untracked).
        var tracked = await ExecuteGitAsync(repoPath, ["ls-files", "--", relativePath], ct);
        // An empty listing means nothing is tracked, and the index is left alone.
        if (string.IsNullOrWhiteSpace(tracked.StandardOutput))
        {
            return false;
        }

        // "git rm -r --cached" removes the path(s) from the INDEX only; the working tree keeps the
        // file. "--ignore-unmatch" tolerates paths that are no longer in the index.
        await ExecuteGitAsync(repoPath, ["rm", "-r", "--cached", "--ignore-unmatch", "--", relativePath], ct);

        _logger.LogInformation("Untracked {Path} from the index in {Repo} (working tree left untouched)", relativePath, repoPath);
        return true;
    }

    public async Task<GitMergeResult> MergeAsync(string repoPath, string sourceBranch, string? author = null, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        Dictionary<string, string>? env = null;
        if (author != null)
        {
            env = new Dictionary<string, string>
            {
                { "GIT_AUTHOR_NAME", author.Split('<')[0].Trim() },
                { "GIT_AUTHOR_EMAIL", author.Contains('<') ? author.Split('<')[1].TrimEnd('>') : $"{author}@atlas.local" },
                { "GIT_COMMITTER_NAME", author.Split('<')[0].Trim() },
                { "GIT_COMMITTER_EMAIL", author.Contains('<') ? author.Split('<')[1].TrimEnd('>') : $"{author}@atlas.local" }
            };
        }

        try
        {
            // "--no-ff" always creates a merge commit, even when a fast-forward would do.
            // "--no-edit" keeps git from opening an editor for the message.
            var args = new List<string> { "merge", sourceBranch, "--no-ff", "--no-edit" };
            await ExecuteGitAsync(repoPath, args, ct, env);
            return new GitMergeResult(true, false, null);
        }
        catch (GitException ex) when (ex.Message.Contains("CONFLICT") || ex.Message.Contains("Automatic merge failed"))
        {
            // Check what files are conflicted
            var diffResult = await ExecuteGitAsync(repoPath, ["diff", "--name-only", "--diff-filter=U"], ct);
            var conflictFiles = diffResult.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries).ToList();

            // Check if all conflicts are auto-resolvable structured files
            var nonAutoResolvable = conflictFiles.Where(f => !IsAutoResolvable(f)).ToList();

            if (nonAutoResolvable.Count == 0)
            {
                // All conflicts are auto-resolvable: union JSON-LD graphs and merge commissioning markers
                try
                {
                    // Both sides are read from committed blobs (HEAD and sourceBranch), not from
                    // the working-tree file with conflict markers. HEAD is the branch being merged
                    // into.
                    foreach (var file in conflictFiles)
                    {
                        if (file.EndsWith(".jsonld"))
                        {
                            await MergeJsonLdFileAsync(repoPath, file, sourceBranch, ct);
                        }
                        else
                        {
                            await MergeCommissioningMarkerAsync(repoPath, file, sourceBranch, ct);
                        }
                    }

                    // Stage all resolved files and commit
                    await ExecuteGitAsync(repoPath, ["add", "-A"], ct);
                    await ExecuteGitAsync(repoPath, ["commit", "--no-edit"], ct, env);

                    _logger.LogInformation("Auto-resolved conflicts in {Files}", string.Join(", ", conflictFiles));
                    return new GitMergeResult(true, false, null);
                }
                catch (Exception mergeEx)
                {
                    _logger.LogWarning(mergeEx, "Failed to auto-merge conflicted files, aborting merge");
                    await ExecuteGitAsync(repoPath, ["merge", "--abort"], ct);
                    return new GitMergeResult(false, true, conflictFiles);
                }
            }

            // Non-structured files remain conflicted: abort merge
            await ExecuteGitAsync(repoPath, ["merge", "--abort"], ct);
            return new GitMergeResult(false, true, conflictFiles);
        }
    }

    public async Task<IReadOnlyList<GitCommit>> GetLogAsync(string repoPath, int limit = 10, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // Example: limit 10 passes "-10". Log is read from the current HEAD.
        var result = await ExecuteGitAsync(repoPath, ["log", $"-{limit}", "--format=%H%x1f%s%x1f%an%x1f%aI"], ct);
        var commits = new List<GitCommit>();

        foreach (var line in result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\x1f', 4);
            if (parts.Length >= 4)
            {
                commits.Add(new GitCommit(parts[0], parts[1], parts[2], DateTimeOffset.Parse(parts[3])));
            }
        }

        return commits;
    }

    public async Task<int> GetCommitCountAsync(string repoPath, string branch, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        var result = await ExecuteGitAsync(repoPath, ["rev-list", "--count", branch], ct);
        // Unparseable output gives 0. A git failure still throws.
        return int.TryParse(result.StandardOutput.Trim(), out var count) ? count : 0;
    }

    public async Task<GitCommitsPage> GetBranchCommitsAsync(string repoPath, string branch, int limit, string? cursor, CancellationToken ct = default)
    {
        int skip = 0;
        if (cursor != null)
        {
            try
            {
                var unpadded = cursor.Replace('-', '+').Replace('_', '/');
                // Restores the padding removed when the cursor was made. Example: "MjA" (length 3)
                // is padded to "MjA=", which decodes to "20", so skip is 20. Any malformed cursor
                // silently restarts at 0.
                var padded = unpadded.PadRight((unpadded.Length + 3) / 4 * 4, '=');
                var bytes = Convert.FromBase64String(padded);
                skip = int.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            }
            catch
            {
                skip = 0;
            }
        }

        // One extra commit is fetched only to tell whether another page exists. It is never
        // returned.
        int fetchCount = limit + 1;

        // The lock is taken after cursor decoding, so only the git call is serialized.
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // --end-of-options keeps the branch argument from being read as an option; the trailing
        // `--` ends the revision list.
        var args = new List<string> { "log", $"-{fetchCount}", $"--skip={skip}", "--format=%H%x1f%s%x1f%an%x1f%aI", "--end-of-options", branch, "--" };
        var result = await ExecuteGitAsync(repoPath, args, ct);
        var commits = new List<GitCommit>();

        foreach (var line in result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\x1f', 4);
            if (parts.Length >= 4)
            {
                commits.Add(new GitCommit(parts[0], parts[1], parts[2], DateTimeOffset.Parse(parts[3])));
            }
        }

        var hasMore = commits.Count > limit;
        // With limit 10 and 11 commits fetched, hasMore is true and only the first 10 are
        // returned.
        var items = hasMore ? commits.Slice(0, limit) : commits;

        string? nextCursor = null;
        if (hasMore)
        {
            // Example: skip 20 and limit 10 give nextSkip 30. The cursor is the URL-safe base64 of
            // "30" with the padding stripped.
            var nextSkip = skip + limit;
            var bytes = System.Text.Encoding.UTF8.GetBytes(nextSkip.ToString());
            nextCursor = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        return new GitCommitsPage(items, nextCursor);
    }

    public async Task<IReadOnlyList<CommitChangedFile>> GetCommitChangedFilesAsync(
        string repoPath,
        string commitSha,
        CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // "git diff-tree --no-commit-id --name-status -r --root" lists each file the commit changed
        // against its first parent, one "<status>\t<path>" pair per line — including the initial
        // commit, which is diffed against the empty tree ("--root").
        var result = await ExecuteGitAsync(
            repoPath,
            ["diff-tree", "--no-commit-id", "--name-status", "-r", "--root", commitSha],
            ct);
        var files = new List<CommitChangedFile>();

        foreach (var line in result.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t');
            if (parts.Length < 2) continue;

            // For a rename or copy ("R100", "C75") the destination path is the last field;
            // the leading status letter is what we keep for the change kind.
            var changedPath = parts[^1];
            // Copies count as Added at their destination path. Unknown status letters count as
            // Modified.
            var state = parts[0][0] switch
            {
                'A' => GitFileState.Added,
                'D' => GitFileState.Deleted,
                'M' => GitFileState.Modified,
                'R' => GitFileState.Renamed,
                'C' => GitFileState.Added,
                _ => GitFileState.Modified,
            };

            files.Add(new CommitChangedFile(changedPath, state));
        }

        return files;
    }

    public async Task<GitCompareResult> CompareBranchesAsync(string repoPath, string baseRef, string headRef, CancellationToken ct = default)
    {
        using var _ = await _repoLock.LockAsync(repoPath, ct);
        // rev-list --left-right --count "base...head" prints "<behind>\t<ahead>":
        // commits in base not in head (behind), then commits in head not in base (ahead).
        var countResult = await ExecuteGitAsync(repoPath,
            ["rev-list", "--left-right", "--count", "--end-of-options", $"{baseRef}...{headRef}", "--"], ct);
        // The output is "<behind>\t<ahead>". Example: "2\t5" means base has 2 commits not in head,
        // and head has 5 not in base.
        var counts = countResult.StandardOutput.Trim().Split('\t', StringSplitOptions.RemoveEmptyEntries);
        var behindCount = counts.Length > 0 ? int.Parse(counts[0]) : 0;
        var aheadCount = counts.Length > 1 ? int.Parse(counts[1]) : 0;

        // diff --name-status "base...head" lists files changed in head relative to the merge base.
        var diffResult = await ExecuteGitAsync(repoPath,
            ["diff", "--name-status", "--end-of-options", $"{baseRef}...{headRef}", "--"], ct);
        var files = new List<CommitChangedFile>();
        foreach (var line in diffResult.StandardOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t');
            if (parts.Length < 2) continue;
            var changedPath = parts[^1]; // for renames/copies, last field is the destination path
            var state = parts[0][0] switch
            {
                'A' => GitFileState.Added,
                'D' => GitFileState.Deleted,
                'M' => GitFileState.Modified,
                'R' => GitFileState.Renamed,
                'C' => GitFileState.Added,
                _ => GitFileState.Modified,
            };
            files.Add(new CommitChangedFile(changedPath, state));
        }

        return new GitCompareResult(aheadCount, behindCount, files);
    }

    /// <summary>
    /// Determines if a conflicted file can be auto-resolved by recombining (JSON-LD) or union-merging (commissioning marker).
    /// </summary>
    private static bool IsAutoResolvable(string relativePath)
    {
        // Any path ending in ".jsonld" matches, case-sensitively and in any directory. The marker
        // file matches only at the repository root, since the whole relative path must equal
        // "commissioning.json".
        return relativePath.EndsWith(".jsonld") || string.Equals(relativePath, "commissioning.json", StringComparison.Ordinal);
    }

    /// <summary>
    /// Auto-resolves a merge conflict in <c>commissioning.json</c> by
    /// <see cref="CommissioningMarkerMerge">union-merging</see> the done-markers of both sides.
    /// </summary>
    private async Task MergeCommissioningMarkerAsync(
        string repoPath,
        string relativePath,
        string sourceBranch,
        CancellationToken ct)
    {
        var oursResult = await ExecuteGitAsync(repoPath, ["show", $"HEAD:{relativePath}"], ct);
        var theirsResult = await ExecuteGitAsync(repoPath, ["show", $"{sourceBranch}:{relativePath}"], ct);

        var merged = CommissioningMarkerMerge.Merge(oursResult.StandardOutput, theirsResult.StandardOutput);

        var fullPath = Path.Combine(repoPath, relativePath);
        await File.WriteAllTextAsync(fullPath, merged, ct);
    }

    /// <summary>
    /// Auto-resolves a merge conflict in a JSON-LD file by recombining both sides' <c>@graph</c>.
    /// </summary>
    private async Task MergeJsonLdFileAsync(
        string repoPath,
        string relativePath,
        string sourceBranch,
        CancellationToken ct)
    {
        var fullPath = Path.Combine(repoPath, relativePath);

        var oursResult = await ExecuteGitAsync(repoPath, ["show", $"HEAD:{relativePath}"], ct);
        // A file that is not valid JSON makes Parse throw here, which ends in the abort path of
        // MergeAsync.
        var oursJson = JsonNode.Parse(oursResult.StandardOutput)!;

        var theirsResult = await ExecuteGitAsync(repoPath, ["show", $"{sourceBranch}:{relativePath}"], ct);
        var theirsJson = JsonNode.Parse(theirsResult.StandardOutput)!;

        // A missing @graph counts as empty. AsArray throws if @graph exists but is not an array.
        var oursGraph = oursJson["@graph"]?.AsArray() ?? new JsonArray();
        var theirsGraph = theirsJson["@graph"]?.AsArray() ?? new JsonArray();

        // Union by @id
        var seenIds = new HashSet<string>();
        var mergedGraph = new JsonArray();

        // Every "ours" node is kept, including nodes that share an @id and nodes without one. Only
        // "theirs" nodes with an @id not already seen are added, so "theirs" nodes without an @id
        // are dropped, and on a shared @id the "ours" version wins.
        foreach (var node in oursGraph)
        {
            var id = node?["@id"]?.GetValue<string>();
            if (id != null) seenIds.Add(id);
            mergedGraph.Add(node?.DeepClone());
        }

        foreach (var node in theirsGraph)
        {
            var id = node?["@id"]?.GetValue<string>();
            if (id != null && !seenIds.Contains(id))
            {
                mergedGraph.Add(node?.DeepClone());
            }
        }

        // Sort by @id for deterministic output
        var sortedNodes = mergedGraph
            .OrderBy(n => n?["@id"]?.GetValue<string>() ?? "")
            .Select(n => n?.DeepClone())
            .ToList();

        mergedGraph.Clear();
        foreach (var node in sortedNodes)
        {
            mergedGraph.Add(node);
        }

        // Construct merged JSON-LD document with standard indentation
        var mergedJson = new JsonObject
        {
            ["@context"] = oursJson["@context"]?.DeepClone(),
            ["@graph"] = mergedGraph
        };

        var options = new JsonSerializerOptions { WriteIndented = true };
        await File.WriteAllTextAsync(fullPath, mergedJson.ToJsonString(options), ct);

        _logger.LogDebug("Merged JSON-LD file {File}: {OursCount} + {TheirsCount} -> {MergedCount} entities",
            relativePath, oursGraph.Count, theirsGraph.Count, mergedGraph.Count);
    }

    private Task<BufferedCommandResult> ExecuteGitAsync(string workingDirectory, IEnumerable<string> args, CancellationToken ct)
        => ExecuteGitAsync(workingDirectory, args, ct, null);

    /// <summary>
    /// Every non-zero exit throws GitException. Its message carries stderr, or stdout when stderr
    /// is empty, which is what MergeAsync searches for conflict text.
    /// </summary>
    private async Task<BufferedCommandResult> ExecuteGitAsync(
        string workingDirectory,
        IEnumerable<string> args,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? environmentVariables)
    {
        var command = GitCommandLine.Create(workingDirectory, args);

        if (environmentVariables != null)
        {
            command = command.WithEnvironmentVariables(environmentVariables);
        }

        var result = await command.ExecuteBufferedAsync(ct);

        if (result.ExitCode != 0)
        {
            var errorOutput = !string.IsNullOrEmpty(result.StandardError) ? result.StandardError : result.StandardOutput;
            throw new GitException(
                $"Git command failed: {errorOutput}",
                result.ExitCode);
        }

        return result;
    }
}
