using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Sessions;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Infrastructure;

/// <summary>
/// Orchestrates branch-isolated write operations: checkout ↔ mutate ↔ commit.
/// All domain and library writes should go through this orchestrator rather
/// than calling <c>AtlasPersistence.InitializeAsync()</c> and checkout directly.
/// Throughput-only reads use the ref-pinned cache helpers; shared-object reads
/// still use checked-out/default helpers until Branch R4.
/// </summary>
public interface IAtlasWriteOrchestrator
{
    /// <summary>
    /// Execute a persistence operation scoped to a specific branch,
    /// bracketed by checkout ↔ InitializeAsync ↔ commit. Author identity
    /// is required per <see cref="IVersionControlService.ActivateBranchAsync"/>.
    /// </summary>
    /// <typeparam name="T">The result type of the operation.</typeparam>
    /// <param name="branch">Target branch name. Empty or null = repository default.</param>
    /// <param name="author">Commit author. Pass <c>null</c> to bypass
    /// the checkout/commit/restore wrapper entirely — e.g. when dispatching
    /// from the one-shot <c>atlas write</c> CLI which handles its own
    /// commits via <c>WriteWithCommitAsync</c> and runs from a single
    /// repository root. Long-running services MUST pass a real
    /// <see cref="CommitIdentity"/> so the checkout wrapper is in effect.</param>
    /// <param name="commitMessage">Commit message if changes were staged. Ignored
    /// when <paramref name="author"/> is <c>null</c>.</param>
    /// <param name="execute">Function that operates on the branch-active persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the execute function.</returns>
    Task<Result<T>> ExecuteInBranchAsync<T>(
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, Result<T>> execute,
        CancellationToken ct = default);

    /// <summary>
    /// Same shape as <see cref="ExecuteInBranchAsync{T}(string, CommitIdentity, string, Func{string, Result{T}}, CancellationToken)"/>
    /// but refuses execution when the supplied branch resolves to a draft branch.
    /// Used by external write-tool handlers (the CLI <c>atlas write</c> verb
    /// and the MCP <c>write</c> tool) which do NOT route through
    /// <see cref="Selravo.Atlas.Application.Writes.WriteCommand"/> and would
    /// otherwise bypass the draft-branch write gate that lives in
    /// <see cref="WriteVerbRequestValidator"/>.
    ///
    /// When <paramref name="branch"/> is a draft, the orchestrator returns a
    /// failed result before any checkout, mutation, or commit happens. Direct
    /// post-write promotion is post-MVP per RFC 0016 §8; the message points
    /// agents at <c>propose_promotion</c> / <c>propose_release</c> instead.
    /// </summary>
    /// <typeparam name="T">The result type of the operation.</typeparam>
    /// <param name="branch">Target branch name. Must be non-draft at the
    /// time of the call; otherwise the call fails with an explanation
    /// pointing at the proposal primitives.</param>
    /// <param name="author">Commit author. Same semantics as the base
    /// overload — pass <c>null</c> to bypass the checkout/commit wrapper.</param>
    /// <param name="commitMessage">Commit message if changes were staged.</param>
    /// <param name="execute">Function that operates on the branch-active persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the execute function, or a failed result when
    /// the target resolves to a draft branch.</returns>
    Task<Result<T>> ExecuteInBranchRefusingDraftAsync<T>(
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<string, Result<T>> execute,
        CancellationToken ct = default);

    /// <summary>
    /// Write to a domain entity: checkout branch, InitializeAsync, mutate, commit, restore.
    /// This is the preferred method for all domain and domain-type mutations.
    /// </summary>
    /// <typeparam name="T">The result type of the domain operation.</typeparam>
    /// <param name="domain">Domain name. Pass null or empty to skip initialization (in-memory-only domains).</param>
    /// <param name="branch">Target branch name.</param>
    /// <param name="author">Commit author identity (required).</param>
    /// <param name="commitMessage">Commit message for the change.</param>
    /// <param name="mutate">Function that performs domain mutations on the persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the mutate function.</returns>
    Task<Result<T>> ExecuteDomainWriteAsync<T>(
        string domain,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<AtlasPersistence, Result<T>> mutate,
        CancellationToken ct = default);

    /// <summary>
    /// Read-only access to a domain entity on a specific branch.
    /// Checks out the branch, initializes, queries, and restores the original branch.
    /// This is the preferred method for all domain and domain-type reads.
    /// </summary>
    /// <typeparam name="T">The result type of the domain operation.</typeparam>
    /// <param name="domain">Domain name. Pass null or empty to skip initialization (in-memory-only domains).</param>
    /// <param name="branch">Target branch name.</param>
    /// <param name="query">Function that performs read operations on the persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the query function.</returns>
    Task<Result<T>> ExecuteDomainReadAsync<T>(
        string domain,
        string branch,
        Func<AtlasPersistence, Result<T>> query,
        CancellationToken ct = default);

    /// <summary>
    /// Write to a library entity: checkout branch, InitializeAsync, mutate, commit, restore.
    /// </summary>
    /// <typeparam name="T">The result type of the library operation.</typeparam>
    /// <param name="library">Library name (e.g. "types", "rules").</param>
    /// <param name="branch">Target branch name.</param>
    /// <param name="author">Commit author identity (required).</param>
    /// <param name="commitMessage">Commit message for the change.</param>
    /// <param name="mutate">Function that performs library mutations on the persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the mutate function.</returns>
    Task<Result<T>> ExecuteLibraryWriteAsync<T>(
        string library,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<AtlasPersistence, Result<T>> mutate,
        CancellationToken ct = default);

    /// <summary>
    /// Read-only access to a library entity on a specific branch.
    /// </summary>
    /// <typeparam name="T">The result type of the library operation.</typeparam>
    /// <param name="library">Library name (e.g. "types", "rules").</param>
    /// <param name="branch">Target branch name.</param>
    /// <param name="query">Function that performs read operations on the persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the query function.</returns>
    Task<Result<T>> ExecuteLibraryReadAsync<T>(
        string library,
        string branch,
        Func<AtlasPersistence, Result<T>> query,
        CancellationToken ct = default);

    /// <summary>
    /// Async read-only access to a domain entity on a specific branch.
    /// Throughput-only reads normally use <see cref="ExecuteCachedDomainReadAsync{T}"/>;
    /// these checked-out helpers are retained for shared-object reads until Branch R4.
    /// </summary>
    /// <typeparam name="T">The result type of the domain operation.</typeparam>
    /// <param name="domain">Domain name. Pass null or empty to skip initialization.</param>
    /// <param name="branch">Target branch name.</param>
    /// <param name="query">Async function that performs read operations on the persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the query function.</returns>
    Task<Result<T>> ExecuteDomainReadAsync<T>(
        string domain,
        string branch,
        Func<AtlasPersistence, CancellationToken, ValueTask<Result<T>>> query,
        CancellationToken ct = default);

    /// <summary>
    /// Async write to a domain entity: checkout branch, InitializeAsync, mutate, commit, restore.
    /// </summary>
    /// <typeparam name="T">The result type of the domain operation.</typeparam>
    /// <param name="domain">Domain name. Pass null or empty to skip initialization.</param>
    /// <param name="branch">Target branch name.</param>
    /// <param name="author">Commit author identity.</param>
    /// <param name="commitMessage">Commit message for the change.</param>
    /// <param name="mutate">Async function that performs domain mutations on the persistence instance.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the mutate function.</returns>
    Task<Result<T>> ExecuteDomainWriteAsync<T>(
        string domain,
        string branch,
        CommitIdentity author,
        string commitMessage,
        Func<AtlasPersistence, CancellationToken, ValueTask<Result<T>>> mutate,
        CancellationToken ct = default);

    // =========================================================================
    // Transaction state recovery (RFC-0029 R4 item 3, manifestation 2)
    // =========================================================================

    /// <summary>
    /// Abandons any draft transaction whose transient scratch state is older
    /// than the configured threshold, returning how many were reaped. Intended
    /// for call from a periodic maintenance task (e.g. daily Janitor). Safe to
    /// call while another transaction is active — only stale transient scratch
    /// state (the per-transaction working-index file and in-flight marker) is
    /// touched; nothing in object/ref storage or the committed history changes.
    /// Part of the RFC-0029 R4 item 3 policy; see
    /// <c>docs/plans/Implementation/DetermineTransactionRollbackPolicy.md</c>.
    /// </summary>
    Task<int> ReapStaleTransientStateAsync(CancellationToken ct = default);

    /// <summary>
    /// Read-only access to domain entities resolving <paramref name="branch"/>
    /// to an immutable commit SHA and loading through a querier pinned to
    /// that exact snapshot. Read-heavy throughput calls use this method, so
    /// concurrent requests share the pinned querier and committed ref storage
    /// with no checkout lock, persistence initialization, or HEAD restore.
    /// Unborn/empty branches resolve to a stable snapshot with zero entities.
    /// Draft <paramref name="branch"/> values resolve to the draft branch's
    /// committed SHA; uncommitted active-session scratch state is not exposed.
    /// </summary>
    Task<Result<T>> ExecuteCachedDomainReadAsync<T>(
        string domain,
        string branch,
        Func<AtlasPersistence, Result<T>> query,
        CancellationToken ct = default)
        => ExecuteDomainReadAsync(domain, branch, query, ct);

    /// <summary>
    /// Walks past bounded transient projection/session SHAs for FTS reads.
    /// In the cached-reference migration, routed draft reads already resolve
    /// committed draft refs, so the default delegates to
    /// <see cref="ExecuteDomainReadAsync{T}(string, string, Func{AtlasPersistence, CancellationToken, ValueTask{Result{T}}}, CancellationToken)"/>
    /// and passes an empty SHA to the query;
    /// orchestrators that still resolve transient scratch commits may override
    /// to walk first-parent ancestry inside this single call.
    /// </summary>
    Task<Result<T>> ExecuteDomainReadAsync<T>(
        string domain,
        string branch,
        Func<AtlasPersistence, string, CancellationToken, ValueTask<Result<T>>> query,
        CancellationToken ct = default)
        => ExecuteDomainReadAsync(
            domain,
            branch,
            (persistence, innerCt) => query(persistence, string.Empty, innerCt),
            ct);

    // =========================================================================
    // Draft session lifecycle (RFC 0017 §5.3, Branch 67a)
    // =========================================================================

    /// <summary>
    /// Discards the active session for (<paramref name="identityId"/>, <paramref name="branch"/>)
    /// without persisting its scratch commit. No-op if the session does not exist. The
    /// scratch commit (if any) stays in history but becomes unreachable for refs; Janitor
    /// handles cleanup per RFC 0017 §7.
    /// </summary>
    Task<bool> DiscardDraftSessionAsync(
        string identityId,
        string branch,
        CancellationToken ct = default)
        => Task.FromResult(false);

    /// <summary>
    /// Lists all active draft sessions. Optional <paramref name="identityId"/> filter narrows
    /// the result to a single identity (used in <c>atlas session status</c> and the
    /// Starter Services <c>GET /api/atlas/sessions</c> endpoint).
    /// </summary>
    IReadOnlyList<DraftSession> ListDraftSessions(string? identityId = null)
        => Array.Empty<DraftSession>();

    /// <summary>
    /// Promotes the active session for (<paramref name="author"/>, <paramref name="branch"/>)
    /// into the target branch (RFC 0017 Branch 68, §5.5, §9.4): FF when possible, otherwise
    /// auto-merge with the existing last-writer-wins policy on conflicting (namespace, slug)
    /// pairs. On success the session is cleared; on any failure (missing session, non-draft
    /// target, unknown author, validation reject, I/O error) the session is left intact so
    /// the caller can retry or call <see cref="DiscardDraftSessionAsync"/>.
    /// </summary>
    Task<Result<DraftPublishResult>> PublishDraftSessionAsync(
        CommitIdentity author,
        string branch,
        CancellationToken ct = default)
        => throw new NotSupportedException($"{GetType().Name} was not set up for PublishDraftSessionAsync");

    /// <summary>
    /// Force-refreshes the session SHA for (<paramref name="author"/>, <paramref name="branch"/>)
    /// against the target branch (RFC 0017 §5.8). Abandons the current scratch commit (if any),
    /// resolves the target tip, and mints a fresh session bound to that tip. If there is no
    /// session, returns a successful no-session result after resolving the target tip.
    /// </summary>
    Task<Result<DraftRefreshResult>> RefreshDraftSessionAsync(
        CommitIdentity author,
        string branch,
        CancellationToken ct = default)
        => throw new NotSupportedException($"{GetType().Name} was not set up for RefreshDraftSessionAsync");

    /// <summary>
    /// Lightweight status snapshot for (<paramref name="identityId"/>, <paramref name="branch"/>) —
    /// returns the session if present (with entity counts for staged new/modified/deleted)
    /// and the target-tip drift classification. Cheap to call; reads only the dictionary
    /// and the working repository's HEAD ref.
    /// </summary>
    Task<Result<DraftSessionStatus>> DescribeDraftSessionAsync(
        string identityId,
        string branch,
        CancellationToken ct = default)
        => Task.FromResult(Selravo.Core.Domain.Abstractions.Result.Success(DraftSessionStatus.None(branch)));

    // =========================================================================
    // Draft-aware read routing (RFC 0017 §5.2 Spec States aggregation, §5.8)
    // =========================================================================

    /// <summary>
    /// Reports whether reads against <paramref name="branch"/> at commit
    /// <paramref name="readSha"/> are served from per-session active state
    /// (uncommitted scratch entries overlaid on their base snapshot) rather
    /// than from an immutable committed ref snapshot.
    ///
    /// <para>
    /// Retained for diagnostics and the "scratch entries mirror committed
    /// storage" invariant: the current read path always routes to committed
    /// refs and never takes this path. Implementations return true only
    /// when ALL of:
    /// </para>
    /// <list type="bullet">
    ///   <item><description>the branch has at least one active draft session, AND</description></item>
    ///   <item><description><paramref name="readSha"/> equals one of those sessions' <c>SessionSha</c>.</description></item>
    /// </list>
    ///
    /// <para>
    /// Otherwise the caller's reads should use the existing committed-SHA
    /// querier — when a scratch-commit SHA is supplied directly (e.g. by CLI
    /// or MCP tools that did their own resolution), this returns false and
    /// the standard committed-read path serves up the snapshot. Defaults to
    /// false so orchestrators that haven't been wired for session-aware
    /// reads keep working unchanged.
    /// </para>
    /// </summary>
    Task<bool> IsDraftRoutedReadAsync(
        string branch,
        string readSha,
        CancellationToken ct = default)
    {
        // The default answers false for every branch and SHA, including null or empty values, so
        // callers always take the committed-SHA querier path unless an implementation overrides
        // this with real session tracking. An already-completed task is returned, so no async work
        // or repository access happens here. An override must return true only when the branch has
        // an active draft session and the SHA equals one of those sessions' SessionSha; a
        // scratch-commit SHA passed in directly must still yield false.
        return Task.FromResult(false);
    }

    /// <summary>
    /// Resolves the SHA a refresh-on-read should query against. Returns the
    /// caller's last-known session SHA when a draft session exists for
    /// <paramref name="branch"/>; otherwise resolves the current target
    /// branch tip. Returns null when neither exists (e.g. an unborn working
    /// repository). Implementations never persist session state — reads
    /// stay side-effect-free.
    /// </summary>
    Task<string?> ResolveReadShaAsync(
        string branch,
        CancellationToken ct = default) => Task.FromResult<string?>(null);

    /// <summary>
    /// Executes a Git-backed branch merge through the same
    /// process-scoped repository write lock used by normal versioned writes.
    /// Runtimes map the returned <see cref="Selravo.Atlas.Infrastructure.Git.GitMergeResult"/>
    /// into runtime-local wire contracts.
    /// </summary>
    Task<Result<Selravo.Atlas.Infrastructure.Git.GitMergeResult>> ExecuteMergeAsync(
        string sourceBranch,
        string targetBranch,
        CommitIdentity author,
        CancellationToken ct = default)
        => throw new NotSupportedException($"{GetType().Name} was not set up for ExecuteMergeAsync");
}
