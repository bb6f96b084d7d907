using System.Collections.Generic;
using System.Linq;
using Selravo.Atlas.Infrastructure.Persistence.Models;

namespace Selravo.Atlas.Infrastructure.Persistence;

/// <summary>
/// Resolves file paths within the domain folder structure.
/// </summary>
public interface IDomainResolver
{
    /// <summary>
    /// Gets all available domains with their descriptions.
    /// </summary>
    /// <returns>List of domain information.</returns>
    IEnumerable<DomainInfo> GetAvailableDomains();

    /// <summary>
    /// Gets all available domains with their descriptions from a specific content source.
    /// </summary>
    /// <param name="source">The content source to read domains from.</param>
    /// <returns>List of domain information.</returns>
    IEnumerable<DomainInfo> GetAvailableDomains(IContentSource source);

    /// <summary>
    /// Resolves the relative path for a domain entry point within the content source.
    /// </summary>
    /// <param name="domainName">The domain name (e.g., "demo").</param>
    /// <returns>Relative path from content source root (e.g., "mds/demo/demo.json").</returns>
    string ResolveDomainPath(string domainName);

    /// <summary>
    /// Checks if a domain exists in the content source.
    /// </summary>
    /// <param name="domainName">The domain name to check.</param>
    /// <returns>True if domain exists, false otherwise.</returns>
    bool DomainExists(string domainName);

    /// <summary>
    /// Gets the relative path for a domain directory within the content source.
    /// </summary>
    /// <param name="domainName">The domain name.</param>
    /// <returns>Relative path from content source root (e.g., "mds/demo").</returns>
    string GetDomainPath(string domainName);

    /// <summary>
    /// Gets the relative path for the libraries directory.
    /// </summary>
    /// <returns>Relative path from content source root (e.g., "mds/libraries").</returns>
    string GetLibrariesPath();

    /// <summary>
    /// Gets the relative path for the MDS root directory.
    /// </summary>
    /// <returns>Relative path from content source root (e.g., "mds").</returns>
    string GetRootPath();
}
