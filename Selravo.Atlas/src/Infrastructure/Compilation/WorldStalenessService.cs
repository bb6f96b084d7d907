using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;

namespace Selravo.Atlas.Infrastructure.Compilation;

/// <summary>
/// Reads the local commit sha being served and evaluates whether the compiled world is current with
/// what is being served. Compares <b>content hashes</b> — the domain's object id and each imported
/// library's object id — between the sha the world was compiled from and the given head sha, so a
/// sha that moved without touching what drove the compile reads <c>fresh</c>.
/// </summary>
/// <remarks>
/// Object ids are resolved through <see cref="IGitService.TryResolveObjectIdAsync"/>; an object that
/// resolves at one sha but not the other compares unequal and so reads as stale.
/// <see cref="ResolveHeadShaAsync"/> resolves the commit sha of the given branch.
/// </remarks>
internal sealed class WorldStalenessService : IWorldStalenessService
{
    private readonly IGitService _git;
    private readonly IContentSourceFactory _contentSourceFactory;
    private readonly AtlasPersistenceOptions _options;

    public WorldStalenessService(
        IGitService git,
        IContentSourceFactory contentSourceFactory,
        AtlasPersistenceOptions options)
    {
        _git = git;
        _contentSourceFactory = contentSourceFactory;
        _options = options;
    }

    /// <inheritdoc />
    public async Task<string?> ResolveHeadShaAsync(string branch, CancellationToken ct = default)
    {
        var rootPath = GetRootPath();
        try
        {
            return await _git.ResolveCommitShaAsync(rootPath, branch, ct);
        }
        catch (GitException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsStaleAsync(string domain, string? compiledAtSha, string headSha, CancellationToken ct = default)
    {
        // A world with no recorded compile sha is always stale.
        if (string.IsNullOrEmpty(compiledAtSha))
        {
            return true;
        }

        // Equal shas short-circuit without any git access.
        if (string.Equals(compiledAtSha, headSha, StringComparison.Ordinal))
        {
            return false;
        }

        var rootPath = GetRootPath();

        // A domain object that resolves at only one of the two shas compares unequal and reads as stale.
        string? compiledDomainId = await _git.TryResolveObjectIdAsync(rootPath, compiledAtSha, $"domains/{domain}", ct);
        var headDomainId = await _git.TryResolveObjectIdAsync(rootPath, headSha, $"domains/{domain}", ct);
        if (!string.Equals(compiledDomainId, headDomainId, StringComparison.Ordinal))
        {
            return true;
        }

        // Imports are read at the compiled sha only, so a library newly imported at head is not
        // checked here; any edit that adds one changes the domain id, though, which is caught
        // above.
        foreach (var library in GetImportedLibraries(rootPath, compiledAtSha, domain))
        {
            string libraryPath = $"libraries/{library}.jsonld";
            string? compiledLibraryId = await _git.TryResolveObjectIdAsync(rootPath, compiledAtSha, libraryPath, ct);
            var headLibraryId = await _git.TryResolveObjectIdAsync(rootPath, headSha, libraryPath, ct);
            if (!string.Equals(compiledLibraryId, headLibraryId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The libraries the compiled world imports — declared by the domain document and then
    /// transitively by the libraries themselves, read from the compiled sha. A change to an imported
    /// library reads <c>stale</c> even when the domain document is unchanged. A library file that
    /// cannot be read contributes no further refs.
    /// </summary>
    private IReadOnlyList<string> GetImportedLibraries(string rootPath, string compiledAtSha, string domain)
    {
        using IContentSource source = _contentSourceFactory.OpenAtSha(rootPath, compiledAtSha);
        // An unreadable domain document means no libraries are compared; only the domain id
        // decides.
        if (!source.TryReadText("domains/" + domain + "/ontology.jsonld", out string? domainJson) || domainJson == null)
        {
            return Array.Empty<string>();
        }

        var libraries = new HashSet<string>(StringComparer.Ordinal);
        var frontier = new Queue<string>();
        foreach (string library in DomainOntologyImports.Parse(domainJson))
        {
            // The set both deduplicates and guards against import cycles, so each library is read
            // at most once.
            if (libraries.Add(library))
            {
                frontier.Enqueue(library);
            }
        }

        while (frontier.Count > 0)
        {
            string current = frontier.Dequeue();
            string libraryPath = "libraries/" + current + ".jsonld";
            if (source.TryReadText(libraryPath, out string? libraryJson) && libraryJson != null)
            {
                foreach (string nested in DomainOntologyImports.ParseLibraryRefs(libraryJson))
                {
                    if (libraries.Add(nested))
                    {
                        frontier.Enqueue(nested);
                    }
                }
            }
        }

        return libraries.ToList();
    }

    private string GetRootPath()
    {
        // Falls back from DomainsRootPath to OntologyPath and then to the process working
        // directory.
        return _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;
    }
}
