using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Infrastructure.Git;

/// <summary>
/// Opens LibGit2 repository instances for reading over the configured root path.
/// </summary>
internal sealed class LibGit2RepositoryFactory : IGitRepositoryFactory
{
    private readonly string _rootPath;

    public LibGit2RepositoryFactory(AtlasPersistenceOptions options)
    {
        // Domains root wins over the ontology path; the current directory is used only when both
        // are null.
        _rootPath = options.DomainsRootPath ?? options.OntologyPath ?? Environment.CurrentDirectory;
    }

    public LibGit2Sharp.IRepository OpenRead()
    {
        // Each caller gets a new repository and owns its disposal.
        GitCommandLine.DisableLibGit2OwnerValidation();
        return new LibGit2Sharp.Repository(_rootPath);
    }
}
