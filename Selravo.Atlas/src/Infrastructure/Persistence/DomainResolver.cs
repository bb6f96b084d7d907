using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Resolves domain names to their filesystem paths.
/// </summary>
public class DomainResolver : IDomainResolver
{
    private readonly string _rootPath;
    private readonly string _domainsPath;

    public DomainResolver(string rootPath)
    {
        _rootPath = rootPath ?? throw new System.ArgumentNullException(nameof(rootPath));
        _domainsPath = Path.Combine(_rootPath, "domains");
    }

    /// <summary>
    /// Retrieves all available domains in the domains directory.
    /// </summary>
    /// <returns>Collection of domain information.</returns>
    public IEnumerable<DomainInfo> GetAvailableDomains()
    {
        // A missing domains folder gives an empty result, not an error.
        if (!Directory.Exists(_domainsPath))
        {
            return Enumerable.Empty<DomainInfo>();
        }

        return Directory.GetDirectories(_domainsPath)
            .Select(path => new DomainInfo(
                Name: Path.GetFileName(path),
                Path: path,
                HasOntology: HasOntologyFile(path),
                Description: OntologyMetadataReader.ReadDescriptionFromPath(Path.Combine(path, "ontology.jsonld"))
            ))
            .OrderBy(d => d.Name);
    }

    public IEnumerable<DomainInfo> GetAvailableDomains(IContentSource source)
    {
        System.ArgumentNullException.ThrowIfNull(source);

        // Every .jsonld file under domains/<name>/ marks <name> as a domain.
        SortedSet<string> names = new(System.StringComparer.Ordinal);
        foreach (string file in source.List("domains", "*.jsonld", recursive: true))
        {
            // Assumes the source returns paths prefixed with "domains/"; both shown sources do.
            string afterDomains = file["domains/".Length..];
            int slash = afterDomains.IndexOf('/');
            // slash > 0 skips files lying directly in domains/, which belong to no named domain.
            if (slash > 0)
            {
                names.Add(afterDomains[..slash]);
            }
        }

        return names.Select(name =>
        {
            string domainRoot = $"domains/{name}";
            string entryPointPath = $"{domainRoot}/ontology.jsonld";
            // A missing ontology.jsonld gives a null description; other .jsonld files still make
            // the domain count.
            string? description = source.TryReadText(entryPointPath, out string? content)
                                  && content != null
                ? OntologyMetadataReader.ReadDescription(content)
                : null;

            return new DomainInfo(
                Name: name,
                Path: domainRoot,
                HasOntology: source.Exists(entryPointPath),
                Description: description);
        }).ToList();
    }

    /// <summary>
    /// Resolves a domain name to its full filesystem path.
    /// </summary>
    /// <param name="domainName">Name of the domain (e.g., "core", "governance").</param>
    /// <returns>Full path to the domain directory, or null if domain doesn't exist.</returns>
    public string? ResolveDomainPath(string domainName)
    {
        // Blank names are treated as not existing instead of resolving to the domains folder
        // itself.
        if (string.IsNullOrWhiteSpace(domainName))
        {
            return null;
        }

        // Path.Combine with a rooted name or ".." segments can point outside the domains folder.
        string domainPath = Path.Combine(_domainsPath, domainName);
        if (!Directory.Exists(domainPath))
        {
            return null;
        }

        return domainPath;
    }

    /// <summary>
    /// Checks if a domain exists.
    /// </summary>
    /// <param name="domainName">Name of the domain.</param>
    /// <returns>True if the domain directory exists.</returns>
    public bool DomainExists(string domainName)
    {
        return ResolveDomainPath(domainName) != null;
    }

    /// <summary>
    /// Gets the path to a domain by name without existence verification.
    /// Use this when you want to attempt a domain path construction even if it may not exist.
    /// </summary>
    /// <param name="domainName">Name of the domain.</param>
    /// <returns>Constructed path to the domain directory.</returns>
    public string GetDomainPath(string domainName)
    {
        // No existence check; the path may not exist.
        return Path.Combine(_domainsPath, domainName);
    }

    /// <summary>
    /// Gets the shared libraries directory path.
    /// </summary>
    /// <returns>Path to the shared libraries directory.</returns>
    public string GetLibrariesPath()
    {
        return Path.Combine(_rootPath, "libraries");
    }

    /// <summary>
    /// Gets the root path containing domains and libraries.
    /// </summary>
    /// <returns>Root path of the Atlas source.</returns>
    public string GetRootPath()
    {
        return _rootPath;
    }

    /// <summary>
    /// Checks if a domain directory has an ontology.jsonld entry file.
    /// </summary>
    /// <param name="path">Path to the domain directory.</param>
    /// <returns>True if ontology.jsonld exists.</returns>
    private static bool HasOntologyFile(string path)
    {
        string ontologyPath = Path.Combine(path, "ontology.jsonld");
        return File.Exists(ontologyPath);
    }
}
