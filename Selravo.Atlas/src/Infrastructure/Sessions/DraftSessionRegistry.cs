using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Infrastructure.Sessions;

/// <summary>
/// <see cref="IDraftSessionRegistry"/> over git: each session is a draft branch
/// (<see cref="DraftSessionNaming"/>) checked out in its own worktree under
/// <c>.worktrees/.drafts/</c> of the repository root, recorded in the <see cref="IDraftSessionStore"/>
/// sidecar so sessions survive a restart.
/// </summary>
public sealed class DraftSessionRegistry : IDraftSessionRegistry
{
    private readonly IGitService _git;
    private readonly IDomainResolver _domainResolver;
    private readonly IDraftSessionStore _store;
    private readonly DraftSessionOptions _options;
    private readonly ILogger<DraftSessionRegistry> _logger;
    /// <summary>
    /// Keyed by identity and target branch, so each identity has at most one draft per target.
    /// </summary>
    private readonly ConcurrentDictionary<(string IdentityId, string TargetBranch), DraftSession> _sessions = new();
    /// <summary>
    /// Serialises acquire, resume, adopt, discard and reconcile. Find, List, RollbackAsync and the
    /// idle selection run without it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly bool _indexHealthy;

    public DraftSessionRegistry(
        IGitService git,
        IDomainResolver domainResolver,
        IDraftSessionStore store,
        IOptions<DraftSessionOptions> options,
        ILogger<DraftSessionRegistry> logger)
    {
        _git = git;
        _domainResolver = domainResolver;
        _store = store;
        _options = options.Value;
        _logger = logger;

        // The sidecar is the authoritative record of which sessions exist.
        var index = store.LoadAll();
        // When the sidecar could not be read, ReconcileAsync never removes unclaimed draft
        // worktrees.
        _indexHealthy = index.IsHealthy;
        foreach (var session in index.Sessions)
        {
            // If the sidecar holds two records with the same key, the later one wins.
            _sessions[(session.IdentityId, session.TargetBranch)] = session;
        }
    }

    public bool Enabled => _options.Enabled;

    public DraftSession? Find(string identityId, string targetBranch) =>
        _sessions.TryGetValue((identityId, targetBranch), out var session) ? session : null;

    public IReadOnlyList<DraftSession> List(string? identityId = null) =>
        _sessions.Values
            .Where(s => identityId is null || string.Equals(s.IdentityId, identityId, StringComparison.Ordinal))
            .OrderBy(s => s.IdentityId, StringComparer.Ordinal)
            .ThenBy(s => s.TargetBranch, StringComparer.Ordinal)
            .ToList();

    public async Task<DraftSession> AcquireAsync(CommitIdentity identity, string targetBranch, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A new draft branches from the target branch's current tip; an existing one is
            // reopened rather than recreated.
            return Find(identity.Id, targetBranch) is { } existing
                ? await OpenAsync(existing, ct)
                : await CreateAsync(identity, targetBranch, targetBranch, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DraftSession?> ResumeAsync(CommitIdentity identity, string targetBranch, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // No session on this branch: nothing to resume.
            return Find(identity.Id, targetBranch) is { } existing ? await OpenAsync(existing, ct) : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DraftSession> AdoptAsync(CommitIdentity identity, string targetBranch, string commitSha, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (Find(identity.Id, targetBranch) is { } existing)
            {
                throw new InvalidOperationException(
                    $"A draft session ('{existing.DraftBranch}') already exists for '{identity.Id}' on '{targetBranch}'.");
            }

            // Unlike Acquire, this starts the draft at the given commit and refuses if a session
            // already exists.
            return await CreateAsync(identity, targetBranch, commitSha, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RollbackAsync(DraftSession session, CancellationToken ct)
    {
        // Back to the draft branch's last commit, dropping whatever the failed write left behind.
        await _git.ResetHardAsync(session.WorktreePath, null, ct);
        await _git.CleanUntrackedAsync(session.WorktreePath, ct);
    }

    public async Task<bool> DiscardAsync(string identityId, string targetBranch, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The session leaves memory first. If the repository removal then throws, the sidecar
            // still holds the record and it reappears after a restart.
            if (!_sessions.TryRemove((identityId, targetBranch), out var session))
            {
                return false;
            }

            await RemoveFromRepositoryAsync(session, ct);
            _store.Remove(identityId, targetBranch);
            _logger.LogInformation("Discarded draft session {Draft} of {Identity} on {Branch}",
                session.DraftBranch, identityId, targetBranch);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DraftSessionMaintenanceReport> ReconcileAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var rootPath = _domainResolver.GetRootPath();
            var branches = (await _git.GetBranchesAsync(rootPath, ct)).Select(b => b.Name).ToHashSet(StringComparer.Ordinal);

            // A record whose draft branch is gone describes nothing left to publish.
            var dropped = 0;
            // Iterates a snapshot, so removing entries inside the loop is allowed.
            foreach (var (key, session) in _sessions.ToArray())
            {
                if (branches.Contains(session.DraftBranch)) continue;
                _sessions.TryRemove(key, out _);
                _store.Remove(session.IdentityId, session.TargetBranch);
                dropped++;
            }

            // Draft worktrees no session claims are reclaimed — unless the sidecar could not be read,
            // since then they may well belong to real sessions.
            var reclaimed = 0;
            if (_indexHealthy)
            {
                // The trailing separator stops a sibling folder such as ".drafts2" from matching
                // the prefix.
                var draftsRoot = Path.GetFullPath(DraftsRoot(rootPath)) + Path.DirectorySeparatorChar;
                // Built after dropping stale records, so their worktrees are reclaimed in this
                // same pass. The path match is ordinal and case-sensitive.
                var claimed = _sessions.Values.Select(s => Path.GetFullPath(s.WorktreePath)).ToHashSet(StringComparer.Ordinal);
                foreach (var worktree in await _git.GetWorktreesAsync(rootPath, ct))
                {
                    var path = Path.GetFullPath(worktree.Path);
                    if (!path.StartsWith(draftsRoot, StringComparison.Ordinal) || claimed.Contains(path)) continue;
                    await _git.RemoveWorktreeAsync(rootPath, worktree.Path, force: true, ct);
                    reclaimed++;
                }
                // Prune runs after the removals so git drops any registrations whose folders are
                // gone.
                await _git.PruneWorktreesAsync(rootPath, ct);
            }

            // Draft branches no record names are counted and left alone.
            var attributed = _sessions.Values.Select(s => s.DraftBranch).ToHashSet(StringComparer.Ordinal);
            var unattributed = branches.Count(b => DraftSessionNaming.IsDraftBranch(b) && !attributed.Contains(b));

            return new DraftSessionMaintenanceReport(reclaimed, dropped, unattributed);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<DraftSessionSweepReport> CollectIdleAsync(CancellationToken ct)
    {
        var cutoff = DateTimeOffset.UtcNow - _options.IdleTimeout;
        // The snapshot is taken outside the gate. A session discarded meanwhile makes DiscardAsync
        // return false and is not counted.
        var idle = _sessions.Values.Where(s => s.LastActivityAt < cutoff).ToList();
        var discarded = 0;
        foreach (var session in idle)
        {
            if (await DiscardAsync(session.IdentityId, session.TargetBranch, ct)) discarded++;
        }

        return new DraftSessionSweepReport(discarded, discarded);
    }

    private static string DraftsRoot(string rootPath) => Path.Combine(rootPath, ".worktrees", ".drafts");

    private async Task<DraftSession> CreateAsync(CommitIdentity identity, string targetBranch, string fromRef, CancellationToken ct)
    {
        var rootPath = _domainResolver.GetRootPath();
        var draftBranch = DraftSessionNaming.DraftBranch(identity.Id, targetBranch);
        // The folder name is the draft branch without its prefix, with '/' turned into '_', so
        // every draft gets a single folder directly under the drafts root.
        var worktreePath = Path.Combine(DraftsRoot(rootPath), draftBranch[DraftSessionNaming.Prefix.Length..].Replace('/', '_'));

        // If adding the worktree fails, the branch already exists and no session is recorded.
        await _git.CreateBranchAsync(rootPath, draftBranch, fromRef, ct);
        Directory.CreateDirectory(DraftsRoot(rootPath));
        await _git.AddWorktreeAsync(rootPath, worktreePath, draftBranch, ct);

        var now = DateTimeOffset.UtcNow;
        var session = new DraftSession(identity.Id, identity.DisplayName, targetBranch, draftBranch, worktreePath, now, now);
        // The session is recorded in memory and in the sidecar only after both git steps succeed.
        _sessions[(identity.Id, targetBranch)] = session;
        _store.Upsert(session);
        _logger.LogInformation("Opened draft session {Draft} for {Identity} on {Branch} from {From}",
            draftBranch, identity.Id, targetBranch, fromRef);
        return session;
    }

    // Makes sure the session's worktree exists (it is re-added after a restart that lost it) and
    // marks the session used.
    private async Task<DraftSession> OpenAsync(DraftSession session, CancellationToken ct)
    {
        if (!Directory.Exists(session.WorktreePath))
        {
            var rootPath = _domainResolver.GetRootPath();
            // Prune first so git forgets the lost worktree's registration before one is added
            // again at the same path.
            await _git.PruneWorktreesAsync(rootPath, ct);
            Directory.CreateDirectory(DraftsRoot(rootPath));
            await _git.AddWorktreeAsync(rootPath, session.WorktreePath, session.DraftBranch, ct);
        }

        // Sessions are records, so the touched copy replaces the entry both in memory and in the
        // sidecar.
        var touched = session with { LastActivityAt = DateTimeOffset.UtcNow };
        _sessions[(session.IdentityId, session.TargetBranch)] = touched;
        _store.Upsert(touched);
        return touched;
    }

    private async Task RemoveFromRepositoryAsync(DraftSession session, CancellationToken ct)
    {
        var rootPath = _domainResolver.GetRootPath();
        if (Directory.Exists(session.WorktreePath))
        {
            await _git.RemoveWorktreeAsync(rootPath, session.WorktreePath, force: true, ct);
        }
        await _git.PruneWorktreesAsync(rootPath, ct);
        // The branch is deleted last, after its worktree is removed and pruned, because git will
        // not delete a branch checked out in a worktree.
        await _git.DeleteBranchAsync(rootPath, session.DraftBranch, force: true, ct);
    }
}
