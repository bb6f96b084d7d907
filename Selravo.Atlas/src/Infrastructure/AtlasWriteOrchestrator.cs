using System.Collections.Concurrent;
using AsyncKeyedLock;
using CliWrap.Buffered;
using Microsoft.Extensions.Logging;
using Selravo.Atlas.Application.Libraries;
using Selravo.Atlas.Infrastructure.Connectors;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Validation;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Atlas.QueryEngine;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure;

/// <summary>
/// Orchestrates v2 write operations with worktree isolation
/// Per-branch locking ensures only one write at a time per branch
/// Worktree isolation prevents local corruption from failed writes
/// </summary>
public class AtlasWriteOrchestrator : IAtlasWriteOrchestrator
{
    /// <summary>
    /// Default bounded capacity of the committed-SHA hydrated read cache. See <see cref="AtlasWriteOrchestrator"/>'s
    /// <c>readCacheCapacity</c> constructor parameter.
    /// </summary>
    private const int DefaultReadCacheCapacity = 32;

    private readonly IGitService _git;
    private readonly IDomainResolver _domainResolver;
    private readonly ILibraryResolver _libraryResolver;
    private readonly AtlasPersistenceOptions _options;
    private readonly IConnectorRegistry _connectorRegistry;
    private readonly IExternalDataStore _externalDataStore;
    private readonly IContentSourceFactory _contentSourceFactory;
    private readonly ILogger<AtlasWriteOrchestrator> _logger;
    private readonly IDraftSessionRegistry _draftSessions;
    private readonly IDraftReaderIdentityAccessor _draftReader;
    private readonly ISaveValidationReporter _saveValidation;
    private readonly IRepositoryChangeNotifier _repositoryChanges;

    // Per-branch lock: only one write operation per branch at a time
    private readonly AsyncKeyedLocker<string> _branchLock = new(o => {
        // The pool reuses up to 20 lock objects across branch keys to avoid allocating one per
        // acquire; locking is still per key.
        o.PoolSize = 20;
        o.PoolInitialFill = 1;
    });

    /// <summary>
    /// Committed-SHA hydrated read cache: lazily hydrated persistence instances keyed by
    /// root + sha + cache key, reused by <see cref="ExecuteCachedDomainReadAsync{T}"/>. A commit moves the
    /// branch to a new sha and therefore to a new entry, so an old entry is never served for new content.
    ///
    /// Capacity is bounded by <see cref="_readCacheCapacity"/> (default
    /// <see cref="DefaultReadCacheCapacity"/>); past it the least-recently-used entry is evicted and its
    /// dedicated <see cref="ReadCacheEntry.Source"/> disposed (see <see cref="TrimReadCache"/>). An entry
    /// whose load failed is removed again, so the next caller with the same key retries. Uncached reads
    /// load inline per request and are unaffected.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<ReadCacheEntry>> _readCache = new(StringComparer.Ordinal);
    /// <summary>
    /// No lower bound is enforced; a value of 0 or less evicts every finished entry on each trim,
    /// including the one being used.
    /// </summary>
    private readonly int _readCacheCapacity;
    private long _readCacheClock;
    private readonly object _readCacheEvictLock = new();

    /// <summary>
    /// A cached committed-sha read: its own dedicated <see cref="IContentSource"/> (disposed on eviction),
    /// the hydrated persistence reused across requests, a gate serializing concurrent callers of the same
    /// entry on the shared persistence, and a last-access stamp for LRU eviction.
    /// </summary>
    private sealed class ReadCacheEntry
    {
        /// <summary>
        /// This is a plain field, not a property, because it is updated through Interlocked by
        /// reference.
        /// </summary>
        public long LastAccess;

        public required AtlasPersistence Persistence { get; init; }

        public required IContentSource Source { get; init; }

        /// <summary>
        /// This gate is never disposed; eviction disposes only the source.
        /// </summary>
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    /// <summary>
    /// Marks an exception as a pre-existence *domain* failure (e.g. its target doesn't exist at this sha)
    /// rather than an I/O/hydration fault, so <see cref="ExecuteCachedReadAsync{T}"/> returns it as an expected
    /// <see cref="Result"/> instead of an HTTP 500.
    /// </summary>
    private sealed class ReadExistenceException(Error error) : Exception
    {
        public Error Error { get; } = error;
    }

    public AtlasWriteOrchestrator(
        IGitService git,
        IDomainResolver domainResolver,
        ILibraryResolver libraryResolver,
        AtlasPersistenceOptions options,
        IConnectorRegistry connectorRegistry,
        IExternalDataStore externalDataStore,
        IContentSourceFactory contentSourceFactory,
        ILogger<AtlasWriteOrchestrator> logger,
        IDraftSessionRegistry? draftSessions = null,
        IDraftReaderIdentityAccessor? draftReader = null,
        ISaveValidationReporter? saveValidation = null,
        int readCacheCapacity = DefaultReadCacheCapacity,
        IRepositoryChangeNotifier? repositoryChanges = null)
    {
        _git = git;
        _domainResolver = domainResolver;
        _libraryResolver = libraryResolver;
        _options = options;
        _connectorRegistry = connectorRegistry;
        _externalDataStore = externalDataStore;
        _contentSourceFactory = contentSourceFactory;
        _logger = logger;
        _draftSessions = draftSessions;
        _draftReader = draftReader;
        // Null object reporters stand in for the optional services, so later code can call them
        // without null checks; the two draft services stay nullable and are checked where used.
        _saveValidation = saveValidation ?? NullSaveValidationReporter.Instance;
        _readCacheCapacity = readCacheCapacity;
        _repositoryChanges = repositoryChanges ?? NullRepositoryChangeNotifier.Instance;
    }

    /// <summary>
    /// The registry, but only while draft-session routing is actually enabled; otherwise
    /// routing collapses to the plain branch behaviour even though the registry instance exists.
    /// </summary>
    private IDraftSessionRegistry? ActiveDraftSessions =>
        _draftSessions is { Enabled: true } registry ? registry : null;

    /// <summary>
    /// Who the current read request is reading as — unless the read is infrastructure that
    /// needs the branch's own content rather than any one user's view of it.
    /// </summary>
    private CommitIdentity? CurrentReader =>
        DraftReadRouting.IsSuspended ? null : _draftReader?.Current;

    /// <summary>
    /// Execute a write operation in a worktree of the branch, serialized per branch.
    /// </summary>
    public Task<Result<T>> ExecuteInBranchAsync<T>(
        string? branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, Result<T>> execute,
        CancellationToken ct = default)
        => ExecuteInBranchCoreAsync(branch, author, commitMessage, execute, refuseOpenDraft: false, ct);

    /// <summary>
    /// Execute a write that deletes rather than edits, with an open draft session on the branch
    /// refusing it.
    ///
    /// Deletion cannot be parked inside a draft session, so the caller is told plainly to
    /// publish or discard the draft first.
    /// </summary>
    public Task<Result<T>> ExecuteInBranchRefusingDraftAsync<T>(
        string? branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, Result<T>> execute,
        CancellationToken ct = default)
        => ExecuteInBranchCoreAsync(branch, author, commitMessage, execute, refuseOpenDraft: true, ct);

    private async Task<Result<T>> ExecuteInBranchCoreAsync<T>(
        string? branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, Result<T>> execute,
        bool refuseOpenDraft,
        CancellationToken ct)
    {
        var rootPath = GetRootPath();
        // Only this entry point defaults a missing branch to the current one; the domain and
        // library write paths require a branch.
        var resolvedBranch = await ResolveBranchAsync(rootPath, branch, ct);

        var branchValidation = await ValidateBranchAsync(rootPath, resolvedBranch, ct);
        // Validation runs before the lock, so a missing branch fails fast without waiting behind
        // writes to other branches' keys.
        if (branchValidation is not null)
            return Result.Failure<T>(branchValidation);

        // Serialize write operations to the same branch
        using (await _branchLock.LockAsync(resolvedBranch, ct))
        {
            if (refuseOpenDraft)
            {
                // The lookup runs under the lock so an adopt or discard for the same branch cannot
                // slip in between this check and the write.
                var session = ActiveDraftSessions?.Find(author.Id, resolvedBranch);
                if (session is not null)
                {
                    _logger.LogWarning(
                        "Refusing '{CommitMessage}' on branch {Branch}: {Identity} has an open draft session ({Draft}) on it, and a deletion cannot be parked in a draft.",
                        commitMessage, resolvedBranch, author.Id, session.DraftBranch);

                    return Result.Failure<T>(new Error(
                        "Write.OpenDraftSession",
                        $"Refused '{commitMessage}' on branch '{resolvedBranch}': you have an unpublished draft " +
                        $"('{session.DraftBranch}') on this branch, and a deletion cannot be parked in a draft. " +
                        $"Publish the draft to promote its changes, or discard it (the Discard action beside " +
                        $"Publish, or DELETE /api/v1/branches/{resolvedBranch}/draft), then delete again.",
                        ErrorType.Conflict));
                }
            }

            // With draft sessions enabled, an allowed write can still be routed into a newly
            // resumed session, because the refusal above applies only to existing sessions.
            return await WithWorktreeAsync(
                rootPath, resolvedBranch, author, commitMessage, execute, ct);
        }
    }

    /// <summary>
    /// Execute a write operation on a specific domain.
    /// Holds the branch lock across persistence load, mutations, save, validation, and commit.
    /// </summary>
    public async Task<Result<T>> ExecuteDomainWriteAsync<T>(
        string domain,
        string? branch,
        CommitIdentity author,
        string commitMessage,
        Func<AtlasPersistence, Result<T>> mutate,
        CancellationToken ct = default)
    {
        return await ExecuteDomainWriteAsync(domain, branch, author, commitMessage,
            (p, _) => new ValueTask<Result<T>>(mutate(p)), ct);
    }

    /// <summary>
    /// Execute a write operation that requires <see cref="AtlasPersistence"/>, automatically loading
    /// the domain at the start and serializing changes at the end.
    /// The <paramref name="mutate"/> callback receives a fully loaded persistence and a cancellation
    /// token, and performs CRUD operations.
    /// Holds the branch lock across persistence load, mutations, save, validation, and commit.
    /// </summary>
    public async Task<Result<T>> ExecuteDomainWriteAsync<T>(
        string domain,
        string? branch,
        CommitIdentity author,
        string commitMessage,
        Func<AtlasPersistence, CancellationToken, ValueTask<Result<T>>> mutate,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        // The null-forgiving operator means a null branch is not defaulted here, unlike
        // ExecuteInBranchAsync; ValidateBranchAsync then reports it as not found.
        var resolvedBranch = branch!;

        var branchValidation = await ValidateBranchAsync(rootPath, resolvedBranch, ct);
        if (branchValidation is not null)
            return Result.Failure<T>(branchValidation);

        // The existence check runs before the lock, against the caller's read sha, which may be
        // their draft head. A domain deleted in the draft is refused here as NotFound before any
        // write is routed.
        var existsCheck = await CheckExistsAtBranchAsync(rootPath, resolvedBranch,
            source => source.List($"domains/{domain}", "*.jsonld").Any(),
            new Error("Domain.NotFound", $"Domain '{domain}' not found", ErrorType.NotFound), ct);
        if (existsCheck is not null)
            return Result.Failure<T>(existsCheck);

        // Existence is checked before locking, so the domain can disappear between check and lock;
        // the loader then fails inside the worktree and the failure is reported there.
        using (await _branchLock.LockAsync(resolvedBranch, ct))
        {
            return await ExecuteInWorktreeAsync(rootPath, resolvedBranch, author, commitMessage,
                worktreePath =>
                {
                    var domainPath = Path.Combine(worktreePath, "domains", domain);
                    var ontologyStore = new OntologyStore();
                    var mapStore = new InstanceMapStore();
                    var persistence = new AtlasPersistence(ontologyStore, mapStore, _connectorRegistry, _externalDataStore);
                    persistence.LoadDomain(domainPath, domain);
                    return persistence;
                },
                (persistence, worktreePath) => Path.Combine(worktreePath, "domains", domain, "ontology.jsonld"),
                mutate, ct);
        }
    }

    /// <summary>
    /// Execute a write operation on a library.
    /// Holds the branch lock across persistence load, mutations, save, validation, and commit.
    /// </summary>
    public async Task<Result<T>> ExecuteLibraryWriteAsync<T>(
        string library,
        string? branch,
        CommitIdentity author,
        string commitMessage,
        Func<AtlasPersistence, Result<T>> mutate,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        var resolvedBranch = branch!;

        var branchValidation = await ValidateBranchAsync(rootPath, resolvedBranch, ct);
        if (branchValidation is not null)
            return Result.Failure<T>(branchValidation);

        // The read-only check comes before the existence check, so a read-only library is refused
        // even when it is missing.
        if (SystemLibraries.IsReadOnly(library))
            return Result.Failure<T>(LibraryErrors.LibraryReadOnly(library));

        var existsCheck = await CheckExistsAtBranchAsync(rootPath, resolvedBranch,
            source => source.Exists($"libraries/{library}.jsonld"),
            new Error("Library.NotFound", $"Library '{library}' not found", ErrorType.NotFound), ct);
        if (existsCheck is not null)
            return Result.Failure<T>(existsCheck);

        using (await _branchLock.LockAsync(resolvedBranch, ct))
        {
            return await ExecuteInWorktreeAsync(rootPath, resolvedBranch, author, commitMessage,
                worktreePath =>
                {
                    var libraryFilePath = Path.Combine(worktreePath, "libraries", $"{library}.jsonld");
                    var ontologyStore = new OntologyStore();
                    var mapStore = new InstanceMapStore();
                    var persistence = new AtlasPersistence(ontologyStore, mapStore, _connectorRegistry, _externalDataStore);
                    persistence.LoadLibrary(libraryFilePath);
                    return persistence;
                },
                (persistence, worktreePath) =>
                    Path.Combine(worktreePath, "libraries", $"{library}.jsonld"),
                (p, _) => new ValueTask<Result<T>>(mutate(p)), ct);
        }
    }

    /// <summary>
    /// Execute a read operation against a specific domain at the current branch SHA.
    /// </summary>
    public async Task<Result<T>> ExecuteDomainReadAsync<T>(
        string domain,
        string? branch,
        Func<AtlasPersistence, Result<T>> query,
        CancellationToken ct = default)
    {
        return await ExecuteDomainReadAsync(domain, branch,
            (p, _) => new ValueTask<Result<T>>(query(p)), ct);
    }

    /// <summary>
    /// Execute a read operation against a specific domain with a cancellable query.
    /// </summary>
    public async Task<Result<T>> ExecuteDomainReadAsync<T>(
        string domain,
        string? branch,
        Func<AtlasPersistence, CancellationToken, ValueTask<Result<T>>> query,
        CancellationToken ct = default)
    {
        return await ExecuteDomainReadAsync(domain, branch,
            (persistence, _, innerCt) => query(persistence, innerCt), ct);
    }

    /// <summary>
    /// Execute a read operation against a specific domain at the current branch SHA.
    /// The query callback receives the persistence instance and the resolved SHA.
    /// </summary>
    public async Task<Result<T>> ExecuteDomainReadAsync<T>(
        string domain,
        string? branch,
        Func<AtlasPersistence, string, CancellationToken, ValueTask<Result<T>>> query,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();

        // Skips the read-through-cache on purpose: this overload's query is an opaque Func with no stable identity
        // to key on, so it loads inline per-request; only ExecuteCachedDomainReadAsync (which supplies a cache key)
        // gets the committed-sha hydrated-instance cache.
        return await ExecuteReadAtShaAsync(rootPath, branch,
            source => source.List($"domains/{domain}", "*.jsonld").Any()
                ? null
                : new Error("Domain.NotFound", $"Domain '{domain}' not found", ErrorType.NotFound),
            source => LoadDomainPersistence(source, domain),
            query, ct);
    }

    /// <summary>
    /// Execute a cached read-through-cache query against a specific domain at the current branch SHA.
    /// </summary>
    public Task<Result<T>> ExecuteCachedDomainReadAsync<T>(
        string domain,
        string? branch,
        Func<AtlasPersistence, Result<T>> query,
        CancellationToken ct = default)
    {
        // Caches the hydrated persistence for a committed sha instead of loading it inline per request. Only
        // read-only queries belong on this path; branch advancement changes the resolved sha and thus the cache
        // key, so a read after a commit transparently misses and loads fresh.
        var rootPath = GetRootPath();

        Error? Existence(IContentSource source) =>
            source.List($"domains/{domain}", "*.jsonld").Any()
                ? null
                : new Error("Domain.NotFound", $"Domain '{domain}' not found", ErrorType.NotFound);

        AtlasPersistence Load(IContentSource source) => LoadDomainPersistence(source, domain);

        return ExecuteReadAtShaAsync(rootPath, branch, Existence, Load,
            (persistence, _, _) => new ValueTask<Result<T>>(query(persistence)),
            ct, cacheKey: $"domain:{domain}");
    }

    /// <summary>Loads a domain's persistence (and its instance maps) from a content source at a known path.</summary>
    private AtlasPersistence LoadDomainPersistence(IContentSource source, string domain)
    {
        var ontologyStore = new OntologyStore();
        var mapStore = new InstanceMapStore();
        var persistence = new AtlasPersistence(ontologyStore, mapStore, _connectorRegistry, _externalDataStore);
        persistence.LoadDomain(source, $"domains/{domain}", domain);
        return persistence;
    }

    /// <summary>
    /// Execute a read operation against a specific library at the current branch SHA.
    /// </summary>
    public async Task<Result<T>> ExecuteLibraryReadAsync<T>(
        string library,
        string? branch,
        Func<AtlasPersistence, Result<T>> query,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();

        // Skips the read-through-cache: like ExecuteDomainReadAsync's uncached overload, its query is an
        // opaque Func with no stable key to cache on, so it loads inline per-request.
        return await ExecuteReadAtShaAsync(rootPath, branch,
            source => source.Exists($"libraries/{library}.jsonld")
                ? null
                : new Error("Library.NotFound", $"Library '{library}' not found", ErrorType.NotFound),
            source =>
            {
                var ontologyStore = new OntologyStore();
                var mapStore = new InstanceMapStore();
                var persistence = new AtlasPersistence(ontologyStore, mapStore);
                persistence.LoadLibrary(source, $"libraries/{library}.jsonld");
                return persistence;
            },
            (p, _, _) => new ValueTask<Result<T>>(query(p)),
            ct);
    }

    /// <summary>
    /// Checks whether a domain or library exists at the current branch SHA. Returns null if it exists.
    /// </summary>
    private async Task<Error?> CheckExistsAtBranchAsync(
        string rootPath,
        string branch,
        Func<IContentSource, bool> exists,
        Error notFound,
        CancellationToken ct)
    {
        string? sha;
        try
        {
            sha = await ResolveReadShaAsync(branch, ct);
        }
        catch (GitException)
        {
            // A git failure while resolving is reported as the target not found rather than as a
            // repository error.
            return notFound;
        }

        if (sha is null)
            return notFound;

        using var source = _contentSourceFactory.OpenAtSha(rootPath, sha);
        return exists(source)
            ? null
            : notFound;
    }

    /// <summary>
    /// Removes transient write worktrees and branches left behind by an earlier process, then
    /// reconciles the draft sessions. Returns the number of transient branches deleted.
    /// </summary>
    public async Task<int> ReapStaleTransientStateAsync(CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        if (!await _git.IsRepositoryAsync(rootPath, ct))
            return 0;

        foreach (var worktree in await _git.GetWorktreesAsync(rootPath, ct))
        {
            // Only worktrees whose branch name carries the transient prefix are removed;
            // draft-session worktrees and the main one are kept.
            if (worktree.IsMain || !worktree.Branch.StartsWith("v2-write/"))
                continue;

            try
            {
                await _git.RemoveWorktreeAsync(rootPath, worktree.Path, force: true, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reaper: could not remove stale transient worktree {Path}", worktree.Path);
            }
        }

        // Prune clears git's records of worktrees whose folders are gone, so their branches can be
        // deleted below.
        await _git.PruneWorktreesAsync(rootPath, ct);

        var branches = await _git.GetBranchesAsync(rootPath, ct);
        var staleBranches = branches
            .Select(b => b.Name)
            .Where(n => n.StartsWith("v2-write/"))
            .ToList();

        var reaped = 0;
        foreach (var branch in staleBranches)
        {
            try
            {
                // A forced delete is needed because transient branches usually hold commits that
                // no other branch contains.
                await _git.DeleteBranchAsync(rootPath, branch, force: true, ct);
                reaped++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Reaper: could not delete stale transient branch {Branch}", branch);
            }
        }

        if (reaped > 0)
            _logger.LogInformation("Startup reaper removed {Count} stale transient branch(es)", reaped);

        var sessions = ActiveDraftSessions;
        if (sessions is not null)
        {
            try
            {
                // Reconciling comes after the transient cleanup so it works with the final branch
                // set.
                await sessions.ReconcileAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Draft-session reconcile failed during startup reap.");
            }
        }

        return reaped;
    }

    /// <summary>
    /// Discards the identity's draft session on <paramref name="branch"/>. Returns false when
    /// draft sessions are disabled or there was nothing to discard.
    /// </summary>
    public async Task<bool> DiscardDraftSessionAsync(string identityId, string branch, CancellationToken ct = default)
    {
        var sessions = ActiveDraftSessions;
        if (sessions is null)
            return false;

        // The branch lock keeps a discard from racing a write into the same session worktree.
        using (await _branchLock.LockAsync(branch, ct))
        {
            var discarded = await sessions.DiscardAsync(identityId, branch, ct);
            if (discarded)
                NotifyBranchWide(branch, advancedTarget: false, visibleTo: identityId);

            return discarded;
        }
    }

    /// <summary>
    /// Lists the open draft sessions, optionally only those of one identity.
    /// </summary>
    public IReadOnlyList<DraftSession> ListDraftSessions(string? identityId = null)
        => ActiveDraftSessions?.List(identityId) ?? Array.Empty<DraftSession>();

    /// <summary>
    /// Publishes the author's draft session onto <paramref name="branch"/>: the target is merged
    /// into the draft on a scratch worktree, the merged result validated, and the branch advanced
    /// to it only when it is clean and a fast-forward.
    /// </summary>
    public async Task<Result<DraftPublishResult>> PublishDraftSessionAsync(
        CommitIdentity author,
        string branch,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        var sessions = ActiveDraftSessions;
        if (sessions is null)
            return Result.Failure<DraftPublishResult>(new Error(
                "Draft.SessionsDisabled",
                "Draft sessions are disabled, so there is nothing to publish — every save on this server already advances its branch directly.",
                ErrorType.Conflict));

        var branchValidation = await ValidateBranchAsync(rootPath, branch, ct);
        if (branchValidation is not null)
            return Result.Failure<DraftPublishResult>(branchValidation);

        using (await _branchLock.LockAsync(branch, ct))
        {
            // The session is looked up under the lock, so a concurrent discard either finishes
            // first or waits.
            var session = sessions.Find(author.Id, branch);
            if (session is null)
                return Result.Failure<DraftPublishResult>(new Error(
                    "Draft.NoSession",
                    $"You have no draft session on branch '{branch}'. Everything you have saved there is already published.",
                    ErrorType.NotFound));

            var targetSha = await _git.ResolveCommitShaAsync(rootPath, branch, ct);
            var draftSha = await _git.ResolveCommitShaAsync(rootPath, session.DraftBranch, ct);
            if (targetSha is null || draftSha is null)
                return Result.Failure<DraftPublishResult>(new Error(
                    "Draft.Unresolvable",
                    $"Could not resolve draft '{session.DraftBranch}' or target '{branch}'.",
                    ErrorType.Conflict));

            // Ancestor(draft, target) means the target already holds every draft commit, so
            // publishing would change nothing.
            if (await _git.IsAncestorAsync(rootPath, draftSha, targetSha, ct))
            {
                _logger.LogInformation(
                    "Publish of draft {Draft} onto {Branch}: nothing to publish.",
                    session.DraftBranch, branch);
                return Result.Success(DraftPublishResult.NothingToPublish(branch));
            }

            return await WithPublishWorktreeAsync(rootPath, branch, author, sessions, session, ct);
        }
    }

    private async Task<Result<DraftPublishResult>> WithPublishWorktreeAsync(
        string rootPath,
        string branch,
        CommitIdentity author,
        IDraftSessionRegistry sessions,
        DraftSession session,
        CancellationToken ct)
    {
        // The 48-character cut keeps the "v2-write/" prefix the reaper matches on. The GUID comes
        // first, so the cut only shortens the branch part; a trailing slash or dot is trimmed.
        var scratchBranch = $"v2-write/{Guid.NewGuid():N}/{branch}";
        scratchBranch = scratchBranch[..Math.Min(scratchBranch.Length, 48)].TrimEnd('/', '.');
        // The twelve-hex-character folder name keeps worktree paths short. Each folder lives under
        // .worktrees/.v2 in the root, and cleanup later deletes that parent once it is empty.
        var worktreePath = Path.Combine(rootPath, ".worktrees", ".v2", Guid.NewGuid().ToString("N")[..12]);

        try
        {
            // The scratch branch starts at the draft head and the target is merged into it, so the
            // draft's own commits come first and the target's arrive by merge.
            await _git.CreateBranchAsync(rootPath, scratchBranch, session.DraftBranch, CancellationToken.None);
            // Created with CancellationToken.None so a cancelled request cannot leave the branch
            // and worktree half made; the finally block tears both down.
            await _git.AddWorktreeAsync(rootPath, worktreePath, scratchBranch, CancellationToken.None);

            // A conflicted merge returns a Conflicted result instead of failing; the draft and the
            // target are both left untouched, since only the scratch branch was used.
            var merge = await _git.MergeAsync(worktreePath, branch, author.ToGitAuthor(), ct);
            if (!merge.Success)
            {
                _logger.LogInformation(
                    "Publish of draft {Draft} onto {Branch} hit conflicts in {Files}; nothing was changed.",
                    session.DraftBranch, branch, string.Join(", ", merge.ConflictFiles ?? Array.Empty<string>()));
                return Result.Success(DraftPublishResult.Conflicted(branch, merge.ConflictFiles));
            }

            var mergedSha = await _git.ResolveCommitShaAsync(worktreePath, "HEAD", ct);
            if (mergedSha is null)
                return Result.Failure<DraftPublishResult>(new Error(
                    "Draft.Unresolvable",
                    "Could not resolve the merged result of the publish.",
                    ErrorType.Failure));

            // Validation runs on the committed merge sha through a content source, not on the
            // worktree files, so what is checked is exactly what update-ref would promote.
            var violations = await ValidateEverythingAtShaAsync(rootPath, mergedSha, branch, ct);
            if (violations.Count > 0)
            {
                _logger.LogInformation(
                    "Publish of draft {Draft} onto {Branch} refused: the merged result has {Count} Error-severity violation(s). Rules: {Rules}",
                    session.DraftBranch, branch, violations.Sum(v => v.Occurrences),
                    string.Join(", ", violations.Select(v => v.RuleId).Distinct()));
                return Result.Success(DraftPublishResult.Invalid(branch, violations));
            }

            // Only a result that still contains the branch's current tip may replace it.
            if (!await _git.IsAncestorAsync(worktreePath, branch, "HEAD", ct))
                return Result.Failure<DraftPublishResult>(new Error(
                    "Draft.PublishNotFastForward",
                    $"Refusing to publish onto '{branch}': the merged result does not contain the branch's current tip, so promoting it would strand commits.",
                    ErrorType.Conflict));

            // update-ref moves the target without checking it out. The target stays checked out in
            // the root worktree at most, which is resynced next.
            await ExecuteRawGitAsync(worktreePath,
                ["update-ref", $"refs/heads/{branch}", "HEAD"], ct);
            await ResyncRootIfOnBranchAsync(rootPath, branch, ct);

            // Discard runs with CancellationToken.None once the target has advanced, so a
            // cancelled request cannot leave a published session still open.
            await sessions.DiscardAsync(session.IdentityId, branch, CancellationToken.None);

            _logger.LogInformation(
                "Published draft {Draft} onto {Branch} at {Sha} for {Author}; the session was torn down.",
                session.DraftBranch, branch, mergedSha[..Math.Min(8, mergedSha.Length)], author);
            // Branch-wide, visible to all readers, because the target itself moved.
            NotifyBranchWide(branch, advancedTarget: true, visibleTo: null);

            return Result.Success(DraftPublishResult.Published(branch, mergedSha));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Publish of draft {Draft} onto {Branch} failed", session.DraftBranch, branch);
            return Result.Failure<DraftPublishResult>(new Error(
                "Draft.PublishFailed",
                $"Publish failed: {ex.Message}",
                ErrorType.Failure));
        }
        finally
        {
            // Cleanup always runs, and it is best-effort, so it never replaces the result above.
            await CleanupTransientWorktreeAsync(rootPath, scratchBranch, worktreePath);
        }
    }

    /// <summary>
    /// Merges <paramref name="branch"/> into the author's draft session, leaving the target untouched.
    /// </summary>
    public async Task<Result<DraftRefreshResult>> RefreshDraftSessionAsync(
        CommitIdentity author,
        string branch,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        var sessions = ActiveDraftSessions;
        if (sessions is null)
            return Result.Failure<DraftRefreshResult>(new Error(
                "Draft.SessionsDisabled",
                "Draft sessions are disabled.",
                ErrorType.Conflict));

        var branchValidation = await ValidateBranchAsync(rootPath, branch, ct);
        if (branchValidation is not null)
            return Result.Failure<DraftRefreshResult>(branchValidation);

        using (await _branchLock.LockAsync(branch, ct))
        {
            DraftSession? session;
            try
            {
                // Refresh resumes rather than just finding the session, so its worktree exists
                // before the merge runs there.
                session = await sessions.ResumeAsync(author, branch, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Could not resume draft session for {Identity} on {Branch}", author.Id, branch);
                return Result.Failure<DraftRefreshResult>(new Error(
                    "Draft.Unresolvable",
                    $"Could not open your draft session on '{branch}'.",
                    ErrorType.Failure));
            }

            if (session is null)
                return Result.Failure<DraftRefreshResult>(new Error(
                    "Draft.NoSession",
                    $"You have no draft session on branch '{branch}'.",
                    ErrorType.NotFound));

            var targetSha = await _git.ResolveCommitShaAsync(rootPath, branch, ct);
            var draftSha = await _git.ResolveCommitShaAsync(rootPath, session.DraftBranch, ct);
            if (targetSha is null || draftSha is null)
                return Result.Failure<DraftRefreshResult>(new Error(
                    "Draft.Unresolvable",
                    $"Could not resolve draft '{session.DraftBranch}' or target '{branch}'.",
                    ErrorType.Conflict));

            // Ancestor(target, draft) means the draft already holds everything on the target, so
            // no merge is made.
            if (await _git.IsAncestorAsync(rootPath, targetSha, draftSha, ct))
                return Result.Success(DraftRefreshResult.AlreadyCurrent(branch));

            // The merge runs directly in the session's persistent worktree, not a scratch one, so
            // a successful refresh adds a merge commit to the draft branch.
            var merge = await _git.MergeAsync(session.WorktreePath, branch, author.ToGitAuthor(), ct);
            if (!merge.Success)
            {
                _logger.LogInformation(
                    "Refresh of draft {Draft} from {Branch} hit conflicts in {Files}; the draft is unchanged.",
                    session.DraftBranch, branch, string.Join(", ", merge.ConflictFiles ?? Array.Empty<string>()));
                return Result.Success(DraftRefreshResult.Conflicted(branch, merge.ConflictFiles));
            }

            _logger.LogInformation(
                "Refreshed draft {Draft} from {Branch} for {Author}; the target was not touched.",
                session.DraftBranch, branch, author);
            // Only the session owner sees a refresh, so the notice is limited to that identity and
            // the target is reported as not advanced.
            NotifyBranchWide(branch, advancedTarget: false, visibleTo: session.IdentityId);

            return Result.Success(DraftRefreshResult.Refreshed(branch));
        }
    }

    /// <summary>
    /// Describes the identity's draft session on <paramref name="branch"/>: how far it is ahead of
    /// and behind the target and which files it changes.
    /// </summary>
    public async Task<Result<DraftSessionStatus>> DescribeDraftSessionAsync(
        string identityId,
        string branch,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        var session = ActiveDraftSessions?.Find(identityId, branch);
        if (session is null)
            return Result.Success(DraftSessionStatus.None(branch));

        try
        {
            // The ahead count is draft commits not on the target; the behind count is target
            // commits the draft lacks.
            var comparison = await _git.CompareBranchesAsync(rootPath, branch, session.DraftBranch, ct);
            var (changedDomains, changedLibraries, otherChanges) = SummarizeChangedFiles(comparison.ChangedFiles);

            return Result.Success(new DraftSessionStatus(
                branch, true, session.DraftBranch, comparison.AheadCount, comparison.BehindCount,
                session.LastActivityAt, changedDomains, changedLibraries, otherChanges));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not compare draft {Draft} against target {Branch}", session.DraftBranch, branch);

            return Result.Success(new DraftSessionStatus(
                branch, true, session.DraftBranch, 0, 0,
                session.LastActivityAt, Array.Empty<string>(), Array.Empty<string>(), 0));
        }
    }

    private static (IReadOnlyList<string>, IReadOnlyList<string>, int) SummarizeChangedFiles(
        IReadOnlyList<CommitChangedFile> changedFiles)
        => ModelChangePaths.Summarize(changedFiles.Select(file => file.Path));

    /// <summary>
    /// Error-severity violations of the whole tree at <paramref name="sha"/> that are not already
    /// present on <paramref name="targetBranch"/> — a publish is only held to what it introduces.
    /// </summary>
    private async Task<IReadOnlyList<ValidationViolation>> ValidateEverythingAtShaAsync(
        string rootPath,
        string sha,
        string targetBranch,
        CancellationToken ct)
    {
        var merged = await ValidateTreeAtShaAsync(rootPath, sha, ct);
        // With no violations in the merged tree, the target tree is not validated at all.
        if (merged.Count == 0)
            return merged;

        var targetSha = await _git.ResolveCommitShaAsync(rootPath, targetBranch, ct);
        // An unresolvable target counts every merged violation as introduced, the stricter
        // outcome.
        if (targetSha is null)
            return merged;

        // A set lookup relies on ValidationViolation value equality. The same rule on the same
        // file with the same message is treated as pre-existing, so a violation that only changes
        // its message or occurrence count counts as new.
        var preExisting = (await ValidateTreeAtShaAsync(rootPath, targetSha, ct)).ToHashSet();
        var introduced = merged.Where(v => !preExisting.Contains(v)).ToArray();

        if (introduced.Length < merged.Count)
        {
            _logger.LogWarning(
                "Publish gate: {PreExisting} of {Total} violation(s) in the merged result are already present on {Branch}, so they are not held against this publish.",
                merged.Count - introduced.Length, merged.Count, targetBranch);
        }

        return introduced;
    }

    /// <summary>
    /// Validates every domain and library in the tree at <paramref name="sha"/>.
    /// </summary>
    private async Task<IReadOnlyList<ValidationViolation>> ValidateTreeAtShaAsync(
        string rootPath,
        string sha,
        CancellationToken ct)
    {
        var violations = new List<ValidationViolation>();
        using var source = _contentSourceFactory.OpenAtSha(rootPath, sha);

        foreach (var domain in ListDomainsAt(source))
        {
            // Checked between units because one unit can be slow; cancellation inside a unit
            // propagates too, since ValidateOneAsync lets OperationCanceledException through.
            ct.ThrowIfCancellationRequested();
            violations.AddRange(await ValidateOneAsync($"domains/{domain}/", async () =>
            {
                var persistence = LoadDomainPersistence(source, domain);
                return await persistence.ValidateAsync(ct: ct);
            }));
        }

        foreach (var library in ListLibrariesAt(source))
        {
            ct.ThrowIfCancellationRequested();
            violations.AddRange(await ValidateOneAsync($"libraries/{library}/", () =>
            {
                // Libraries are loaded without the connector registry or external data store and
                // validated synchronously, unlike domains.
                var persistence = new AtlasPersistence(new OntologyStore(), new InstanceMapStore());
                persistence.LoadLibrary(source, $"libraries/{library}.jsonld");
                return Task.FromResult(persistence.Validate());
            }));
        }

        return violations;
    }

    /// <summary>
    /// The Error-severity violations of one domain or library, with file paths made relative to the
    /// repository root. Content that cannot be validated at all counts as a violation itself.
    /// </summary>
    private async Task<IReadOnlyList<ValidationViolation>> ValidateOneAsync(
        string pathPrefix,
        Func<Task<ValidationResult>> validate)
    {
        ValidationResult result;
        try
        {
            result = await validate();
        }
        catch (ValidationException ex)
        {
            // Some loaders report invalid content by throwing with a result attached; those
            // violations are filtered like a normal result.
            result = ex.Result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Publish gate: could not validate {Scope}", pathPrefix);

            // Content that cannot be loaded blocks the publish as one synthetic Error. Its scope
            // path has no trailing slash, so "domains/x/" becomes "domains/x".
            return
            [
                new ValidationViolation(
                    "PUBLISH-A1",
                    ValidationSeverity.Error,
                    pathPrefix.TrimEnd('/'),
                    null,
                    null,
                    $"Could not validate '{pathPrefix.TrimEnd('/')}', so this publish cannot " +
                    $"be proven safe: {ex.Message}",
                    "Fix or remove the unreadable content, then publish again.",
                    1)
            ];
        }

        return result.Violations
            .Where(v => v.Severity == ValidationSeverity.Error)
            .Select(v => v with { FilePath = PrefixFilePath(pathPrefix, v.FilePath) })
            .ToArray();
    }

    /// <summary>
    /// Prefixes a violation's file path with <paramref name="prefix"/> unless it is empty or already prefixed.
    /// </summary>
    internal static string PrefixFilePath(string prefix, string filePath)
    {
        // Example: prefix "domains/sales/" with "ontology.jsonld" gives
        // "domains/sales/ontology.jsonld"; "/ontology.jsonld" loses its leading slash first. An
        // empty path stays empty.
        if (!string.IsNullOrEmpty(filePath) && !filePath.StartsWith(prefix, StringComparison.Ordinal))
            return prefix + filePath.TrimStart('/');

        return filePath;
    }

    private static IReadOnlyList<string> ListDomainsAt(IContentSource source)
        => source.List("domains", "*.jsonld", true)
            .Select(path => path.Split('/'))
            .Where(segments => segments.Length == 3)
            .Select(segments => segments[1])
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    private static IReadOnlyList<string> ListLibrariesAt(IContentSource source)
        => source.List("libraries", "*.jsonld")
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Where(name => !string.IsNullOrEmpty(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Whether <paramref name="readSha"/> is the current reader's draft head on
    /// <paramref name="branch"/>, i.e. a read that was routed to the draft rather than the base.
    /// </summary>
    public async Task<bool> IsDraftRoutedReadAsync(string branch, string? readSha, CancellationToken ct = default)
    {
        // An empty or null read sha can never match a draft head.
        if (string.IsNullOrEmpty(readSha))
            return false;

        var sessions = ActiveDraftSessions;
        var reader = CurrentReader;
        if (sessions is null || reader is null)
            return false;

        var session = sessions.Find(reader.Id, branch);
        if (session is null)
            return false;

        var rootPath = GetRootPath();
        var targetSha = await _git.ResolveCommitShaAsync(rootPath, branch, ct);
        if (targetSha is null)
            return false;

        var preferredSha = await ResolvePreferredDraftShaAsync(rootPath, branch, targetSha, session, ct);
        return preferredSha is not null && string.Equals(preferredSha, readSha, StringComparison.Ordinal);
    }

    /// <summary>
    /// The sha a read of <paramref name="branch"/> sees for the current reader, draft routing included,
    /// or null when the branch does not resolve.
    /// </summary>
    public async Task<string?> ResolveReadShaAsync(string branch, CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        var sha = await _git.ResolveCommitShaAsync(rootPath, branch, ct);
        if (sha is null)
            return null;

        return await ResolveDraftReadShaAsync(rootPath, branch, sha, ct);
    }

    /// <summary>
    /// Merge <paramref name="sourceBranch"/> into <paramref name="targetBranch"/> on an isolated worktree,
    /// holding the target's branch lock.
    /// </summary>
    public async Task<Result<GitMergeResult>> ExecuteMergeAsync(
        string sourceBranch,
        string targetBranch,
        CommitIdentity author,
        CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        if (!await _git.IsRepositoryAsync(rootPath, ct))
            return Result.Failure<GitMergeResult>(new Error(
                "Root.NotGitRepo", "Root directory is not a Git repository", ErrorType.Validation));

        var branches = await _git.GetBranchesAsync(rootPath, ct);
        // These existence checks run before the lock; a branch deleted in between surfaces as a
        // failed branch creation or merge.
        if (!branches.Any(b => b.Name == sourceBranch))
            return Result.Failure<GitMergeResult>(new Error(
                "Branch.NotFound", $"Branch '{sourceBranch}' not found", ErrorType.NotFound));

        if (!branches.Any(b => b.Name == targetBranch))
            return Result.Failure<GitMergeResult>(new Error(
                "Branch.NotFound", $"Branch '{targetBranch}' not found", ErrorType.NotFound));

        if (string.Equals(sourceBranch, targetBranch, StringComparison.Ordinal))
            return Result.Failure<GitMergeResult>(new Error(
                "Branch.CannotMergeIntoSelf", $"Cannot merge '{sourceBranch}' into itself.", ErrorType.Validation));

        // Only the target is locked, because only its ref moves; the source is read at whatever
        // tip it has when the merge runs.
        using (await _branchLock.LockAsync(targetBranch, ct))
        {
            return await WithMergeWorktreeAsync(rootPath, sourceBranch, targetBranch, author, ct);
        }
    }

    private async Task<Result<GitMergeResult>> WithMergeWorktreeAsync(
        string rootPath,
        string sourceBranch,
        string targetBranch,
        CommitIdentity author,
        CancellationToken ct)
    {
        var transientBranch = $"v2-write/{Guid.NewGuid():N}/{targetBranch}";
        transientBranch = transientBranch[..Math.Min(transientBranch.Length, 48)].TrimEnd('/', '.');
        var worktreePath = Path.Combine(rootPath, ".worktrees", ".v2", Guid.NewGuid().ToString("N")[..12]);

        try
        {
            // The transient branch starts at the target tip, so a clean merge here is what
            // update-ref then promotes; the target itself is never checked out for the merge.
            await _git.CreateBranchAsync(rootPath, transientBranch, targetBranch, CancellationToken.None);
            await _git.AddWorktreeAsync(rootPath, worktreePath, transientBranch, CancellationToken.None);

            // The tip is captured before merging so an "already up to date" merge, which leaves
            // HEAD unchanged, sends no change notice.
            var tipBefore = await _git.ResolveCommitShaAsync(worktreePath, "HEAD", ct);
            var authorSignature = author.ToGitAuthor();
            var mergeResult = await _git.MergeAsync(worktreePath, sourceBranch, authorSignature, ct);
            if (!mergeResult.Success)
            {
                _logger.LogInformation(
                    "Merge of {Source} into {Target} aborted with conflicts in {Files}",
                    sourceBranch, targetBranch, string.Join(", ", mergeResult.ConflictFiles ?? Array.Empty<string>()));
                // Conflicts come back as a successful Result carrying the unsuccessful merge; only
                // exceptions become Branch.OperationFailed.
                return Result.Success(mergeResult);
            }

            // This is not checked for fast-forward the way publish is; the target lock held by
            // ExecuteMergeAsync is what keeps the target tip equal to the transient branch's base.
            await ExecuteRawGitAsync(worktreePath,
                ["update-ref", $"refs/heads/{targetBranch}", "HEAD"], ct);
            await ResyncRootIfOnBranchAsync(rootPath, targetBranch, ct);

            _logger.LogInformation(
                "Merged {Source} into {Target} by {Author}", sourceBranch, targetBranch, author);

            // HEAD in the worktree is the transient branch, whose tip now equals the target's new
            // tip.
            var tipAfter = await _git.ResolveCommitShaAsync(worktreePath, "HEAD", ct);
            if (!string.Equals(tipBefore, tipAfter, StringComparison.Ordinal))
                NotifyBranchWide(targetBranch, advancedTarget: true, visibleTo: null);

            return Result.Success(mergeResult);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Merge of {Source} into {Target} failed", sourceBranch, targetBranch);
            return Result.Failure<GitMergeResult>(new Error(
                "Branch.OperationFailed",
                $"Merge failed: {ex.Message}",
                ErrorType.Failure));
        }
        finally
        {
            await CleanupTransientWorktreeAsync(rootPath, transientBranch, worktreePath);
        }
    }

    /// <summary>
    /// Runs a typed save in a worktree: loads the persistence, applies the mutation, saves it, and
    /// validates the saved content so the write path can block or adopt the commit
    /// when Error-severity violations result.
    /// </summary>
    private async Task<Result<T>> ExecuteInWorktreeAsync<T>(
        string rootPath,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, AtlasPersistence> loadPersistence,
        Func<AtlasPersistence, string, string> getSaveFilePath,
        Func<AtlasPersistence, CancellationToken, ValueTask<Result<T>>> mutate,
        CancellationToken ct)
    {
        // One outcome object is shared between the action below, which records into it, and the
        // worktree path, which reads it after the action returns, so recording must happen before
        // the action finishes.
        var validation = new SaveValidationOutcome();

        return await WithWorktreeAsync(rootPath, branch, author, commitMessage, async (worktreePath, innerCt) =>
        {
            var persistence = loadPersistence(worktreePath);

            // Execute mutations within the persistence context
            var result = await mutate(persistence, innerCt);
            // A failed mutation returns before anything is saved or validated, so the outcome
            // stays empty and nothing is committed.
            if (result.IsFailure)
                return result;

            // Save the ontology back to disk
            var saveFilePath = getSaveFilePath(persistence, worktreePath);
            // The ontology file is always rewritten, even when the mutation changed nothing; an
            // unchanged serialization then shows up as "no changes" at commit time.
            persistence.SaveOntology(saveFilePath);

            // Save instance maps if any were modified
            if (persistence.InstanceMaps.IsDirty)
            {
                // The instances directory sits beside the saved ontology file, so for a library it
                // lands at libraries/instances.
                var domainDir = Path.GetDirectoryName(saveFilePath)!;
                var instancesDir = Path.Combine(domainDir, "instances");
                persistence.SaveInstanceMaps(instancesDir);
            }

            // Validate exactly what is being committed, from the content just loaded and saved.
            validation.Record(await persistence.ValidateAsync(ct: innerCt), persistence.FatalRuleIds);

            return result;
        }, validation, ct);
    }

    private async Task<Result<T>> WithWorktreeAsync<T>(
        string rootPath,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, Result<T>> action,
        CancellationToken ct)
        => await WithWorktreeAsync(rootPath, branch, author, commitMessage,
            (path, _) => new ValueTask<Result<T>>(action(path)),
            validation: null, ct);

    /// <summary>
    /// Core worktree write path. With draft sessions disabled the write runs on a transient
    /// worktree and advances <paramref name="branch"/>. Otherwise it runs in the author's resumed
    /// draft session, leaving the target branch where it was; when no session could
    /// be opened it falls back to a transient worktree, whose save — if it leaves outstanding
    /// violations — is adopted into a new draft session instead of advancing the branch.
    /// </summary>
    private async Task<Result<T>> WithWorktreeAsync<T>(
        string rootPath,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, CancellationToken, ValueTask<Result<T>>> action,
        SaveValidationOutcome? validation,
        CancellationToken ct)
    {
        var sessions = ActiveDraftSessions;
        if (sessions is null)
            return await WithTransientWorktreeAsync(rootPath, branch, author, commitMessage,
                action, validation, adoption: null, ct);

        // Resume lazily opens the author's session for *this* branch; that session is the worktree
        // this write runs against.
        DraftSession? session;
        try
        {
            // CancellationToken.None keeps a cancelled request from abandoning a session
            // half-opened.
            session = await sessions.ResumeAsync(author, branch, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // If the source branch cannot be worktreed at all the write fails either way; fall
            // back to the transient path, which fails the same way (and its error is clearer).
            _logger.LogWarning(ex,
                "Could not resume a draft session for {Identity} on {Branch}; falling back to a transient worktree for this write (save-time validation blocks on that path).",
                author.Id, branch);
            return await WithTransientWorktreeAsync(rootPath, branch, author, commitMessage,
                action, validation, adoption: null, ct);
        }

        // A null session, with no exception, means no session exists to resume; that write goes
        // transient, with the registry passed in so an invalid save can be adopted instead of
        // rejected.
        if (session is not null)
            return await WithDraftWorktreeAsync(rootPath, branch, author, commitMessage,
                action, validation, sessions, session, ct);

        // This is the only call that passes adoption, which is why adoption happens only when
        // draft sessions are on and no session was open.
        return await WithTransientWorktreeAsync(rootPath, branch, author, commitMessage,
            action, validation, sessions, ct);
    }

    /// <summary>
    /// Commits to the author's persistent draft-session branch rather than the target branch:
    /// the save is committed to the session's worktree and branch, while the
    /// target branch is left exactly where it is — publishing is an explicit later action.
    /// </summary>
    private async Task<Result<T>> WithDraftWorktreeAsync<T>(
        string rootPath,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, CancellationToken, ValueTask<Result<T>>> action,
        SaveValidationOutcome? validation,
        IDraftSessionRegistry sessions,
        DraftSession session,
        CancellationToken ct)
    {
        var worktreePath = session.WorktreePath;

        try
        {
            // The action runs against the session's long-lived worktree, so every failure path
            // below must roll the session back or the half-applied files would carry into the next
            // write.
            var result = await action(worktreePath, ct);
            if (result.IsFailure)
            {
                await sessions.RollbackAsync(session, CancellationToken.None);
                return result;
            }

            // A draft write still throws on blocking (fatal) violations.
            validation?.ThrowIfBlocking();

            await _git.StageAllAsync(worktreePath, ct);

            var status = await _git.GetStatusAsync(worktreePath, ct);
            if (!status.HasChanges)
            {
                _logger.LogInformation(
                    "v2 write: no changes to commit on branch {Branch}", branch);
                // Reported even with nothing to commit, so an unchanged save on content that is
                // already invalid still tells the caller.
                ReportOutstandingViolations(validation);
                return result;
            }

            var authorSignature = author.ToGitAuthor();
            await _git.CommitAsync(worktreePath, commitMessage, authorSignature, ct);
            // The target is not advanced and the commit is visible only to the session owner,
            // matching how reads route only that owner to the draft.
            NotifyCommitted(branch, worktreePath, status, advancedTarget: false, visibleTo: session.IdentityId);

            if (validation?.HasOutstandingErrors == true)
            {
                var rules = string.Join(", ", validation.Outstanding.Select(v => v.RuleId).Distinct());
                _logger.LogInformation(
                    "v2 write: saved to draft {Draft} with {Count} outstanding violation(s); target branch {Branch} not advanced. Rules: {Rules}",
                    session.DraftBranch, validation.Outstanding.Count, branch, rules);
            }
            else
            {
                _logger.LogInformation(
                    "v2 write: committed to draft {Draft} by {Author}; target branch {Branch} advances only when this session is published (issue #1076).",
                    session.DraftBranch, author, branch);
            }

            ReportOutstandingViolations(validation);

            return result;
        }
        // A ValidationException is rolled back and passed through (it maps to a 409), rather than
        // being logged as a failed write by the catch-all below.
        catch (ValidationException)
        {
            await sessions.RollbackAsync(session, CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            await sessions.RollbackAsync(session, CancellationToken.None);

            // The rollback above runs first, so the diagnosis sees the draft's committed state,
            // not the failed write's leftovers.
            if (ex is DomainEntryPointNotFoundException entryPointMissing)
            {
                var deleted = await TryClassifyDraftDeletionAsync(rootPath, branch, session, entryPointMissing, ct);
                if (deleted is not null)
                    return Result.Failure<T>(deleted);
            }

            _logger.LogError(ex, "v2 write failed on branch {Branch}", branch);
            return Result.Failure<T>(new Error(
                "Write.Failed",
                $"Atomic write failed: {ex.Message}",
                ErrorType.Failure));
        }
    }

    /// <summary>
    /// A write whose directory has fallen out of the draft worktree is almost always a deletion
    /// parked in the author's draft. When that directory still resolves on the
    /// target branch, the failure is reclassified to a Conflict naming the deletion and the way
    /// out, instead of failing as an opaque internal error.
    ///
    /// Returns null when the miss is something else (a typo'd domain, a path that never existed),
    /// leaving the generic write failure in place for those.
    /// </summary>
    private async Task<Error?> TryClassifyDraftDeletionAsync(
        string rootPath,
        string branch,
        DraftSession session,
        DomainEntryPointNotFoundException entryPoint,
        CancellationToken ct)
    {
        try
        {
            // The check uses the target branch tip, not the draft: a directory present there but
            // missing from the draft is taken as a parked deletion.
            var sha = await _git.ResolveCommitShaAsync(rootPath, branch, ct);
            if (sha is null)
                return null;

            // A null object id means the path does not exist on the target either, so the generic
            // failure is kept.
            var objectId = await _git.TryResolveObjectIdAsync(rootPath, sha, entryPoint.DirectoryPath, ct);
            if (objectId is null)
                return null;

            _logger.LogWarning(
                "v2 write: '{Directory}' exists on target branch {Branch} but not in draft {Draft} — the session holds an unpublished deletion, so the write was refused with Write.DeletedInDraft instead of failing as an internal error.",
                entryPoint.DirectoryPath, branch, session.DraftBranch);

            return new Error(
                "Write.DeletedInDraft",
                $"'{entryPoint.DirectoryPath}' exists on branch '{branch}' but has been deleted in " +
                $"your unpublished draft ('{session.DraftBranch}'), where this write was routed. " +
                $"Publish the draft to make the deletion permanent, or discard it (the Discard " +
                $"action beside Publish, or DELETE /api/v1/branches/{branch}/draft) to work with " +
                $"the branch's content again.",
                ErrorType.Conflict);
        }
        catch (Exception diagnosticFailure)
        {
            // Diagnosing the miss is best-effort: losing the reclassification only loses the nicer message.
            _logger.LogWarning(diagnosticFailure,
                "Could not diagnose a missing entry point in draft {Draft} against target {Branch}; returning the generic write failure.",
                session.DraftBranch, branch);
            return null;
        }
    }

    private void ReportOutstandingViolations(SaveValidationOutcome? validation)
    {
        // Null validation, from untyped branch writes, reports nothing.
        if (validation?.HasOutstandingErrors != true)
            return;

        _saveValidation.ReportOutstanding(validation.Outstanding);
    }

    /// <summary>
    /// Announces a commit the orchestrator has already durably made, before any worktree
    /// teardown that could still fail. A throwing consumer must not turn a successful write
    /// into a failed one, which is why this swallows its own failures.
    /// </summary>
    private void NotifyCommitted(
        string branch,
        string worktreePath,
        GitStatus status,
        bool advancedTarget,
        string? visibleTo)
    {
        try
        {
            // Paths come from the git status taken before commit, so only files this write staged
            // are named.
            _repositoryChanges.ContentChanged(ModelChangePaths.Describe(
                branch, worktreePath, status.Files.Select(f => f.Path), advancedTarget, visibleTo));
        }
        catch (Exception notificationFailure)
        {
            _logger.LogWarning(notificationFailure,
                "Could not announce the commit on branch {Branch}; the write itself succeeded.", branch);
        }
    }

    /// <summary>
    /// As <see cref="NotifyCommitted"/>, for an operation with no single set of changed files to
    /// name (a merge, publish, refresh or discard).
    /// </summary>
    private void NotifyBranchWide(string branch, bool advancedTarget, string? visibleTo)
    {
        try
        {
            _repositoryChanges.ContentChanged(
                RepositoryContentChange.BranchWide(branch, advancedTarget, visibleTo));
        }
        catch (Exception notificationFailure)
        {
            _logger.LogWarning(notificationFailure,
                "Could not announce the change to branch {Branch}; the change itself succeeded.", branch);
        }
    }

    /// <summary>
    /// A save left Error-severity design-time violations outstanding and outstanding-violation
    /// adoption is enabled: record this save's commit as a draft session on
    /// <paramref name="branch"/> for its author and leave the target branch where it was. If
    /// adoption fails, the save is rejected with a <see cref="ValidationException"/>.
    /// </summary>
    private async Task AdoptInvalidSaveAsync(
        string branch,
        CommitIdentity author,
        string commitSha,
        IDraftSessionRegistry sessions,
        SaveValidationOutcome validation)
    {
        try
        {
            // CancellationToken.None because the commit already exists; abandoning adoption midway
            // would lose it when the worktree is torn down.
            var session = await sessions.AdoptAsync(author, branch, commitSha, CancellationToken.None);
            var rules = string.Join(", ", validation.Outstanding.Select(v => v.RuleId).Distinct());

            _logger.LogInformation(
                "v2 write: save on {Branch} left {Count} outstanding violation(s), so it was kept as new draft session {Draft} instead of being rejected; the target was not advanced. Rules: {Rules}",
                branch, validation.Outstanding.Count, session.DraftBranch, rules);
        }
        catch (Exception adoptionFailure)
        {
            _logger.LogWarning(adoptionFailure,
                "Could not adopt the invalid save on {Branch} for {Identity} into a draft session; rejecting the save instead, so nothing persists.",
                branch, author.Id);

            // Rejecting the save lets the middleware turn this into a 409; nothing of the save persists.
            throw new ValidationException(validation.Result);
        }
    }

    /// <summary>
    /// Execute write in an isolated worktree.
    /// Creates worktree, executes action, commits changes, then cleans up.
    /// Any failure leaves the actual branch unchanged.
    /// </summary>
    private async Task<Result<T>> WithTransientWorktreeAsync<T>(
        string rootPath,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, CancellationToken, ValueTask<Result<T>>> action,
        SaveValidationOutcome? validation,
        IDraftSessionRegistry? adoption,
        CancellationToken ct)
    {
        // The GUID comes first, so the cut to 48 characters only shortens the branch part and the
        // name stays unique; a trailing slash or dot left by the cut is trimmed.
        var transientBranch = $"v2-write/{Guid.NewGuid():N}/{branch}";
        transientBranch = transientBranch[..Math.Min(transientBranch.Length, 48)].TrimEnd('/', '.');
        var guid = Guid.NewGuid().ToString("N")[..12];
        var worktreePath = Path.Combine(rootPath, ".worktrees", ".v2", guid);

        try
        {
            // Create transient branch and worktree without the request's cancellation token, so a
            // cancelled request cannot leave them half-created.
            await _git.CreateBranchAsync(rootPath, transientBranch, branch, CancellationToken.None);
            await _git.AddWorktreeAsync(rootPath, worktreePath, transientBranch, CancellationToken.None);

            // Only the action gets the request token; once it returns, commit and update-ref still
            // honour ct, but cleanup never does.
            var result = await action(worktreePath, ct);
            if (result.IsFailure)
                return result;

            // Under adoption an outstanding error is an answer, not a stop: the work is
            // adopted on a draft branch below rather than rejected.
            var adopting = adoption is not null && validation?.HasOutstandingErrors == true;
            if (!adopting)
                validation?.ThrowIfInvalid();

            // Stage and commit all changes
            await _git.StageAllAsync(worktreePath, ct);

            var status = await _git.GetStatusAsync(worktreePath, ct);
            if (!status.HasChanges)
            {
                _logger.LogInformation(
                    "v2 write: no changes to commit on branch {Branch}", branch);
                ReportOutstandingViolations(validation);
                return result;
            }

            var authorSignature = author.ToGitAuthor();
            var transientCommitSha = await _git.CommitAsync(
                worktreePath, commitMessage, authorSignature, ct);

            // The transient commit sha becomes the draft's head, which works only because adoption
            // happens before the finally block deletes the transient branch.
            if (adopting)
            {
                // Recorded before the worktree is torn down in the finally below.
                await AdoptInvalidSaveAsync(branch, author, transientCommitSha!, adoption!, validation!);
                // An adopted save is visible only to its author, as a draft, and the target is
                // unchanged.
                NotifyCommitted(branch, worktreePath, status, advancedTarget: false, visibleTo: author.Id);
                ReportOutstandingViolations(validation);
                return result;
            }

            // Fast-forward the project's actual branch to match the transient branch.
            // update-ref is used over reset --hard because the branch being moved is not the one
            // checked out in this worktree.
            await ExecuteRawGitAsync(worktreePath,
                ["update-ref", $"refs/heads/{branch}", "HEAD"], ct);
            // Resync is needed only when the root checkout is on this branch; otherwise its
            // working tree would silently lag behind the moved ref.
            await ResyncRootIfOnBranchAsync(rootPath, branch, ct);

            _logger.LogInformation(
                "v2 write: committed to branch {Branch} by {Author}", branch, author);
            NotifyCommitted(branch, worktreePath, status, advancedTarget: true, visibleTo: null);

            return result;
        }
        // Pass-through, not a failure: ValidationBlockingActionFilter maps this to a 409, so the
        // catch-all below must not log it as "write failed".
        catch (ValidationException)
        {
            // A ValidationException thrown by ThrowIfInvalid or a failed adoption propagates after
            // the finally block cleans up, so nothing of the save persists.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "v2 write failed on branch {Branch}", branch);
            return Result.Failure<T>(new Error(
                "Write.Failed",
                $"Atomic write failed: {ex.Message}",
                ErrorType.Failure));
        }
        finally
        {
            await CleanupTransientWorktreeAsync(rootPath, transientBranch, worktreePath);
        }
    }

    /// <summary>
    /// Execute read operation against a specific branch SHA
    /// </summary>
    private async Task<Result<T>> ExecuteReadAtShaAsync<T>(
        string rootPath,
        string branch,
        Func<IContentSource, Error?> existenceCheck,
        Func<IContentSource, AtlasPersistence> loadPersistence,
        Func<AtlasPersistence, string, CancellationToken, ValueTask<Result<T>>> query,
        CancellationToken ct,
        string? cacheKey = null)
    {
        // Get SHA for branch. If the root directory is not a Git repository, report a clear
        // error instead of letting the Git process failure surface as an unclear 500.
        string? sha;
        try
        {
            // Any GitException is read as "not a repository", including other git failures.
            sha = await _git.ResolveCommitShaAsync(rootPath, branch, ct);
        }
        catch (GitException)
        {
            return Result.Failure<T>(new Error(
                "Root.NotGitRepo",
                $"Root directory is not a Git repository",
                ErrorType.Validation));
        }

        if (sha is null)
            return Result.Failure<T>(new Error(
                "Branch.NotFound",
                $"Branch '{branch}' not found",
                ErrorType.NotFound));

        // Reading through an open draft session means reading the draft's head (#1076).
        sha = await ResolveDraftReadShaAsync(rootPath, branch, sha, ct);

        // Cached read: load from the committed-sha hydrated-instance cache (#1027).
        if (cacheKey is not null)
            return await ExecuteCachedReadAsync(rootPath, sha, cacheKey, branch, existenceCheck, loadPersistence, query, ct);

        // The source is disposed at the end of this request; the persistence must not be kept
        // beyond the query.
        using var source = _contentSourceFactory.OpenAtSha(rootPath, sha);

        try
        {
            var missing = existenceCheck(source);
            if (missing is not null)
                return Result.Failure<T>(missing);

            var persistence = loadPersistence(source);

            return await query(persistence, sha, ct);
        }
        // A data-authoring problem is an expected domain outcome, surfaced as a 422 ValidationProblem
        // via ValidationActionFilter — let it propagate rather than masking it as a generic 500.
        catch (ValidationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "v2 read failed on branch {Branch}", branch);
            return Result.Failure<T>(new Error(
                "Read.Failed",
                $"Read operation failed: {ex.Message}",
                ErrorType.Failure));
        }
    }

    /// <summary>
    /// Cached read path: serves the query from the persistence instance hydrated for a
    /// committed sha, caching it per (root, sha, cache key) with bounded LRU capacity. A failed load is
    /// removed from the cache so the next caller retries.
    /// </summary>
    private async Task<Result<T>> ExecuteCachedReadAsync<T>(
        string rootPath,
        string sha,
        string cacheKey,
        string branch,
        Func<IContentSource, Error?> existenceCheck,
        Func<IContentSource, AtlasPersistence> loadPersistence,
        Func<AtlasPersistence, string, CancellationToken, ValueTask<Result<T>>> query,
        CancellationToken ct)
    {
        // The NUL separators keep the parts from running together, so root "a" + sha "bc" and root
        // "ab" + sha "c" give different keys. The sha is the resolved read sha, which may be a
        // draft head, so a draft reader and a branch reader land on separate entries.
        var key = string.Concat(rootPath, "\0", sha, "\0", cacheKey);

        // ExecutionAndPublication means concurrent callers for the same key share one load instead
        // of each hydrating a persistence and opening a source; GetOrAdd can still build a second
        // Lazy, but only the stored one is ever evaluated.
        var lazy = _readCache.GetOrAdd(key, _ => new Lazy<ReadCacheEntry>(
            () => LoadReadCacheEntry(rootPath, sha, existenceCheck, loadPersistence),
            LazyThreadSafetyMode.ExecutionAndPublication));

        ReadCacheEntry entry;
        try
        {
            entry = lazy.Value;
        }
        catch (ReadExistenceException existenceFailure)
        {
            // The key/value overload removes only this exact Lazy, so a newer entry another caller
            // added under the same key after the failure is left alone.
            _readCache.TryRemove(new KeyValuePair<string, Lazy<ReadCacheEntry>>(key, lazy));
            return Result.Failure<T>(existenceFailure.Error);
        }
        catch (Exception loadFailure)
        {
            // Without the removal the faulted Lazy would rethrow the same cached exception to
            // every later caller, and the key would never retry.
            _readCache.TryRemove(new KeyValuePair<string, Lazy<ReadCacheEntry>>(key, lazy));
            _logger.LogError(loadFailure, "v2 cached read load failed on branch {Branch}", branch);

            return Result.Failure<T>(new Error(
                "Read.Failed",
                $"Read operation failed: {loadFailure.Message}",
                ErrorType.Failure));
        }

        // The clock is a monotonically increasing counter rather than wall time, so two accesses
        // always get distinct, ordered stamps for LRU.
        Interlocked.Exchange(ref entry.LastAccess, Interlocked.Increment(ref _readCacheClock));
        // Trimming runs after this entry's stamp was bumped, so the entry just used is the newest
        // and is not the one evicted, unless capacity is below one.
        TrimReadCache();

        // The persistence instance is shared across requests, so queries on one entry run one at a
        // time; different entries run in parallel.
        await entry.Gate.WaitAsync(ct);
        try
        {
            // An eviction between the trim and this query can dispose the entry's source while the
            // query runs; the gate serializes queries only, not eviction.
            return await query(entry.Persistence, sha, ct);
        }
        // See ExecuteReadAtShaAsync's explicit rethrow — ValidationException must reach ValidationActionFilter's
        // 422 path, not be masked as a generic 500.
        catch (ValidationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "v2 cached read failed on branch {Branch}", branch);

            return Result.Failure<T>(new Error(
                "Read.Failed",
                $"Read operation failed: {ex.Message}",
                ErrorType.Failure));
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    /// <summary>
    /// Opens a dedicated <see cref="IContentSource"/> for a new cached sha, runs the existence check (refusing
    /// to cache an unreadable sha at all), and hydrates the persistence instance — all before the source ever escapes
    /// this method, so a failure here disposes the source immediately rather than leaking it.
    /// </summary>
    private ReadCacheEntry LoadReadCacheEntry(
        string rootPath,
        string sha,
        Func<IContentSource, Error?> existenceCheck,
        Func<IContentSource, AtlasPersistence> loadPersistence)
    {
        // The source is owned by the cache entry from here on and is disposed only on eviction or
        // on a failed load below.
        var source = _contentSourceFactory.OpenAtSha(rootPath, sha);
        try
        {
            var missing = existenceCheck(source);
            if (missing is not null)
                throw new ReadExistenceException(missing);

            var persistence = loadPersistence(source);

            return new ReadCacheEntry { Persistence = persistence, Source = source };
        }
        catch
        {
            (source as IDisposable)?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Evicts least-recently-used hydrated entries while over capacity, disposing each evicted entry's
    /// <see cref="ReadCacheEntry.Source"/>. Entries still loading are not eviction candidates.
    /// </summary>
    private void TrimReadCache()
    {
        // This is a cheap check outside the lock; the count is checked again inside, because other
        // callers may have trimmed or added in the meantime.
        if (_readCache.Count <= _readCacheCapacity)
            return;

        lock (_readCacheEvictLock)
        {
            // With capacity 32 and 34 entries, this loop evicts the two lowest stamps one per
            // pass, each pass a full scan.
            while (_readCache.Count > _readCacheCapacity)
            {
                string? victimKey = null;
                Lazy<ReadCacheEntry>? victimLazy = null;
                var oldestStamp = long.MaxValue;

                foreach (var kv in _readCache)
                {
                    // A Lazy still loading has no stamp yet; touching Value here would block on or
                    // trigger its load, so it is skipped.
                    if (!kv.Value.IsValueCreated)
                        continue;

                    // Faulted Lazies report IsValueCreated false and are skipped as well, so
                    // reading Value here never rethrows.
                    var stamp = Interlocked.Read(in kv.Value.Value.LastAccess);
                    if (stamp < oldestStamp)
                    {
                        oldestStamp = stamp;
                        victimKey = kv.Key;
                        victimLazy = kv.Value;
                    }
                }

                // When every entry is still loading there is no candidate, and the cache stays
                // over capacity until a later trim.
                if (victimKey is null)
                    break;

                if (victimLazy is null)
                    return;

                // The removal succeeds only if the key still maps to this same Lazy; a concurrent
                // removal or replacement makes it a no-op, and the source is then neither disposed
                // twice nor disposed under a live entry.
                if (_readCache.TryRemove(new KeyValuePair<string, Lazy<ReadCacheEntry>>(victimKey, victimLazy)))
                    (victimLazy.Value.Source as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>
    /// Route a read to the reader's draft session if there is one with unpublished content
    /// on <paramref name="branch"/>, otherwise return <paramref name="targetSha"/> unchanged.
    /// </summary>
    private async Task<string> ResolveDraftReadShaAsync(
        string rootPath,
        string branch,
        string targetSha,
        CancellationToken ct)
    {
        // Draft routing applies only while sessions are enabled and a reader identity is known.
        // Suspended routing, used by infrastructure reads, yields a null reader here.
        var sessions = ActiveDraftSessions;
        if (sessions is null)
            return targetSha;

        var reader = CurrentReader;
        if (reader is null)
            return targetSha;

        var session = sessions.Find(reader.Id, branch);
        if (session is null)
            return targetSha;

        var preferredSha = await ResolvePreferredDraftShaAsync(rootPath, branch, targetSha, session, ct);
        if (preferredSha is null)
            return targetSha;

        _logger.LogDebug(
            "v2 read: routing {Identity} to draft {Draft} ({Sha}) instead of target {Branch}",
            reader.Id, session.DraftBranch, preferredSha[..Math.Min(8, preferredSha.Length)], branch);

        return preferredSha;
    }

    /// <summary>
    /// The draft head sha to serve in place of <paramref name="targetSha"/>, or null when the
    /// draft has nothing of its own on this branch. Shared by the read path above and by
    /// <see cref="IsDraftRoutedReadAsync"/>.
    /// </summary>
    private async Task<string?> ResolvePreferredDraftShaAsync(
        string rootPath,
        string branch,
        string targetSha,
        DraftSession session,
        CancellationToken ct)
    {
        try
        {
            // The draft branch ref can be gone, for example after a reconcile, while the session
            // is still listed; a null sha falls back to the target.
            var draftSha = await _git.ResolveCommitShaAsync(rootPath, session.DraftBranch, ct);
            if (draftSha is null) return null;

            // Equal shas: nothing has diverged, reading the target is reading the draft.
            if (string.Equals(draftSha, targetSha, StringComparison.Ordinal))
                return null;

            // Only a draft that already contains the target's tip is served; a draft the target
            // has moved past would hide the target's newer commits.
            return await _git.IsAncestorAsync(rootPath, targetSha, draftSha, ct)
                ? draftSha
                : null;
        }
        catch (Exception ex)
        {
            // Routing failures degrade to the branch's own content rather than failing the read.
            _logger.LogWarning(ex,
                "Draft read-routing failed for {Draft} on {Branch}; reading the target branch.",
                session.DraftBranch, branch);

            return null;
        }
    }

    /// <summary>
    /// Remove transient worktree and branch without affecting the actual branch
    /// </summary>
    private async Task CleanupTransientWorktreeAsync(
        string rootPath,
        string transientBranch,
        string worktreePath)
    {
        // Best-effort on all three steps: by the time this runs the operation may already have
        // committed, and a cleanup failure (such as the OS refusing to delete the worktree's
        // directory) must not replace its response with a failure. Each step runs regardless of
        // whether the one before it succeeded.
        try
        {
            if (Directory.Exists(worktreePath))
                await _git.RemoveWorktreeAsync(rootPath, worktreePath, force: true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove transient worktree {Path}", worktreePath);
        }

        try
        {
            await _git.DeleteBranchAsync(rootPath, transientBranch, force: true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete transient branch {Branch}", transientBranch);
        }

        try
        {
            if (Directory.Exists(worktreePath))
                Directory.Delete(worktreePath, recursive: true);
            
            // Remove parent directory if empty
            var parent = Path.GetDirectoryName(worktreePath);
            if (parent is not null && Directory.Exists(parent) &&
                Directory.GetFileSystemEntries(parent).Length == 0)
                Directory.Delete(parent);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up worktree directory {Path}", worktreePath);
        }
    }

    /// <summary>
    /// Resolve the branch to use for write/read, defaulting to current branch
    /// </summary>
    private async Task<string> ResolveBranchAsync(string rootPath, string? branch, CancellationToken ct)
    {
        // An empty string counts as no branch and falls back to the root checkout's current
        // branch.
        if (!string.IsNullOrEmpty(branch))
            return branch;

        var currentBranch = await _git.GetCurrentBranchAsync(rootPath, ct);
        return currentBranch;
    }

    /// <summary>
    /// Validate that the specified branch exists
    /// </summary>
    private async Task<Error?> ValidateBranchAsync(string rootPath, string branch, CancellationToken ct)
    {
        var isRepo = await _git.IsRepositoryAsync(rootPath, ct);
        if (!isRepo)
            return new Error("Root.NotGitRepo", "Root directory is not a Git repository", ErrorType.Validation);

        var branches = await _git.GetBranchesAsync(rootPath, ct);
        // The existence check uses an ordinal comparison of exact names, so "Main" and "main" are
        // different branches.
        if (!branches.Any(b => b.Name == branch))
            return new Error("Branch.NotFound", $"Branch '{branch}' not found", ErrorType.NotFound);

        return null;
    }

    /// <summary>
    /// Get the root path from options
    /// Falls back to current directory if not configured
    /// </summary>
    private string GetRootPath()
    {
        // An unset path falls back to the process working directory, so a misconfigured server
        // acts on whatever repository it was started in.
        return _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;
    }

    /// <summary>
    /// Bring the root (control-checkout) worktree's working tree in line with the branch it
    /// is checked out on, after <paramref name="branch"/> was advanced behind its back (by a
    /// worktree's <c>update-ref</c>). Skips when the root HEAD is on a different branch — its
    /// <c>--hard</c> reset would otherwise destroy that checkout's own work.
    /// </summary>
    private async Task ResyncRootIfOnBranchAsync(string rootPath, string branch, CancellationToken ct)
    {
        var rootBranch = await _git.GetCurrentBranchAsync(rootPath, ct);
        if (!string.Equals(rootBranch, branch, StringComparison.Ordinal))
        {
            _logger.LogInformation(
                "Skipping root worktree resync to {Branch}: root HEAD is on {Current}",
                branch, rootBranch);
            return;
        }

        // The reset discards uncommitted changes in the root working tree, which is why it runs
        // only when the root is on the advanced branch.
        await ExecuteRawGitAsync(rootPath, ["reset", "--hard", branch], ct);
    }

    /// <summary>
    /// Execute raw Git command (bypasses IGitService)
    /// </summary>
    private static async Task ExecuteRawGitAsync(
        string workingDirectory,
        string[] args,
        CancellationToken ct)
    {
        var result = await GitCommandLine.Create(workingDirectory, args).ExecuteBufferedAsync(ct);

        // CliWrap's buffered execution is run here without its own exit-code check, so a non-zero
        // exit is turned into a GitException by hand.
        if (result.ExitCode != 0)
            throw new GitException($"Git command failed: {result.StandardError}", result.ExitCode);
    }
}
