using LibGit2Sharp;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Creates <see cref="IRepository"/> instances for the graph repository (the instance under management)
/// with the correct read-only or read-write semantics.
/// </summary>
public interface IGitRepositoryFactory
{
    /// <summary>
    /// Opens an <see cref="IRepository"/> on the graph repository with read-only filters.
    /// The caller controls the expected read duration; no automatic disposal occurs.
    /// </summary>
    LibGit2Sharp.IRepository OpenRead();
}
