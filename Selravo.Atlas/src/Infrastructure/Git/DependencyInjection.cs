using Selravo.Atlas.Application.Git;
using Microsoft.Extensions.DependencyInjection;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Registration for Atlas's git surface — the read/write seam plus the default-branch
/// resolver (#2058), so callers that build their own container get the complete set.
/// </summary>
public static class DependencyInjection
{
    /// <summary>Registers <see cref="IGitService"/>, <see cref="IGitRepositoryFactory"/>, <see cref="IContentSourceFactory"/>, and <see cref="IDefaultBranchResolver"/>.</summary>
    public static IServiceCollection AddGitServices(this IServiceCollection services)
    {
        // All four services are singletons, so each is shared by the whole process.
        services.AddSingleton<IGitService, GitService>();
        services.AddSingleton<IGitRepositoryFactory, LibGit2RepositoryFactory>();
        services.AddSingleton<IContentSourceFactory, GitTreeContentSourceFactory>();

        // One per process, same as its sibling registrations.
        services.AddSingleton<IDefaultBranchResolver, DefaultBranchResolver>();

        return services;
    }
}
