using Selravo.Atlas.Application.Git;

namespace Selravo.Atlas.Infrastructure.Agent;

/// <summary>
/// The server's authoritative catalog of branches that exist on the graph
/// repository, each with its head commit sha — the single source of truth for
/// branch head shas on the agent-capable side. An agent signing in on a branch
/// reports its own scope sha; the server accepts the session only when that sha
/// equals the catalog's head for the branch (see
/// <see cref="AgentBranchValidator"/>). The catalog is cached; invalidated after
/// a commit so the next sign-in sees a fresh head.
/// </summary>
public interface IAgentBranchCatalog
{
    /// <summary>
    /// All branches (local and remote-tracking) and their head shas, cached.
    /// </summary>
    /// <exception cref="Selravo.Atlas.Shared.GitReadSessionAbortedException">
    /// A connection reset aborted the read mid-flight (see
    /// <see cref="GitRepositoryReader.ExecuteReadAsync{T}"/>). The cache is
    /// invalidated on throw, so the next read after the connection is re-resolved
    /// against a fresh single-writer context. Never a login failure signal.
    /// </exception>
    Task<IReadOnlyList<GitBranchInfo>> ListAsync(CancellationToken ct = default);

    /// <summary>
    /// Drops the cached catalog so the next <see cref="ListAsync"/> re-reads the
    /// repository. The cached head shas go stale the moment a commit advances a
    /// branch ref, so commit paths invalidate.
    /// </summary>
    void Invalidate();
}
