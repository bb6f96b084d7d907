using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Creates <see cref="IContentSource"/> instances for read-only content access at a specific commit.
/// </summary>
public interface IContentSourceFactory
{
    /// <summary>
    /// Opens an <see cref="IContentSource"/> pinned to the specified commit. No working directory checkout is required.
    /// </summary>
    IContentSource OpenAtSha(string repoPath, string commitSha);
}
