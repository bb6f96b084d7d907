/*
 * Lists the library imports of a domain's ontology as stored at the commit resolved for a branch.
 * The handler resolves a read sha through the orchestrator and opens a content source at that sha
 * under a configured root path. It checks that the domain folder holds .jsonld files and then
 * hands the ontology text to DomainOntologyImports.Parse. It reads only and writes nothing to a
 * worktree.
 */
using Selravo.Atlas.Application;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Compilation;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains.Imports;

/// <summary>
/// Query to list library imports in a domain ontology.
/// </summary>
public sealed record GetDomainImportsQuery(string Domain, string? Branch)
    : IQuery<IReadOnlyList<string>>;

/// <summary>
/// Handler for <see cref="GetDomainImportsQuery"/>.
/// </summary>
internal sealed class GetDomainImportsQueryHandler(
    IAtlasWriteOrchestrator orchestrator,
    IContentSourceFactory contentSourceFactory,
    AtlasPersistenceOptions options)
    : IQueryHandler<GetDomainImportsQuery, IReadOnlyList<string>>
{
    private readonly IAtlasWriteOrchestrator _orchestrator = orchestrator;
    private readonly IContentSourceFactory _contentSourceFactory = contentSourceFactory;
    private readonly AtlasPersistenceOptions _options = options;

    public async Task<Result<IReadOnlyList<string>>> Handle(GetDomainImportsQuery request, CancellationToken cancellationToken)
    {
        // Root path fallback order: DomainsRootPath, then OntologyPath, then the process's current
        // directory.
        var rootPath = _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;
        string? sha;
        try
        {
            sha = await _orchestrator.ResolveReadShaAsync(request.Branch, cancellationToken);
        }
        catch (GitException)
        {
            // A branch that cannot be resolved, whether through a GitException or a null sha, is
            // reported as DomainNotFound rather than as a separate branch error.
            return Result.Failure<IReadOnlyList<string>>(DomainErrors.DomainNotFound(request.Domain));
        }
        if (sha is null)
            return Result.Failure<IReadOnlyList<string>>(DomainErrors.DomainNotFound(request.Domain));

        // The content source is disposed when Handle returns.
        using var source = _contentSourceFactory.OpenAtSha(rootPath, sha);

        // Verify the domain exists by listing files under domains/{domain}.
        var domainFiles = source.List($"domains/{request.Domain}", "*.jsonld", false);
        // A domain counts as existing only if the listing finds at least one .jsonld file. A
        // folder holding other files alone is reported as not found.
        if (!domainFiles.Any())
            return Result.Failure<IReadOnlyList<string>>(DomainErrors.DomainNotFound(request.Domain));

        var ontologyPath = $"domains/{request.Domain}/ontology.jsonld";
        if (!source.TryReadText(ontologyPath, out var ontologyText) || ontologyText is null)
        {
            // Domain directory exists but no ontology.jsonld.
            // Report empty imports rather than an error.
            return Result.Success<IReadOnlyList<string>>(Array.Empty<string>());
        }

        return Result.Success<IReadOnlyList<string>>(DomainOntologyImports.Parse(ontologyText));
    }
}
