using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Default IContentSourceFactory — opens a GitTreeContentSource at a specific commit SHA.
/// </summary>
internal sealed class GitTreeContentSourceFactory : IContentSourceFactory
{
    private readonly IGitRepositoryFactory _repoFactory;

    public GitTreeContentSourceFactory(IGitRepositoryFactory repoFactory)
    {
        _repoFactory = repoFactory;
    }

    /// <summary>
    /// The returned source reads content through the injected repository factory and the given
    /// commit SHA.
    /// </summary>
    public IContentSource OpenAtSha(string repoPath, string commitSha)
        => new GitTreeContentSource(_repoFactory, commitSha);
}
