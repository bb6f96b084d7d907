/*
 * Lists domains either from the resolver's default view or from a read-only snapshot of a branch
 * at a resolved commit. A Git failure, or a branch that resolves to no commit, falls back to the
 * default listing instead of returning a failure. The snapshot source is opened per request and
 * disposed once its listing has been copied.
 */
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Git;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using System.Linq;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// When <see cref="Branch"/> is supplied, list domains from that branch snapshot (core + user domains).
/// When omitted, list from the hub's working tree (development checkout).
/// </summary>
public sealed record GetAllDomainsQuery(string? Branch = null) : IQuery<IEnumerable<DomainInfo>>;

public sealed class GetAllDomainsQueryHandler : IQueryHandler<GetAllDomainsQuery, IEnumerable<DomainInfo>>
{
    private readonly IDomainResolver _resolver;
    private readonly IAtlasWriteOrchestrator _orchestrator;
    private readonly IContentSourceFactory _contentSourceFactory;
    private readonly AtlasPersistenceOptions _options;

    public GetAllDomainsQueryHandler(
        IDomainResolver resolver,
        IAtlasWriteOrchestrator orchestrator,
        IContentSourceFactory contentSourceFactory,
        AtlasPersistenceOptions options)
    {
        _resolver = resolver;
        _orchestrator = orchestrator;
        _contentSourceFactory = contentSourceFactory;
        _options = options;
    }

    public async Task<Result<IEnumerable<DomainInfo>>> Handle(
        GetAllDomainsQuery request,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Branch))
            return Result.Success(_resolver.GetAvailableDomains());

        // The snapshot root comes from the first configured path: DomainsRootPath, then
        // OntologyPath, then the process's current directory.
        var rootPath = _options.DomainsRootPath ?? _options.OntologyPath ?? Environment.CurrentDirectory;

        string? sha;
        IContentSource source;
        try
        {
            // A GitException while resolving the commit returns the default listing, so the caller
            // still gets a success result.
            sha = await _orchestrator.ResolveReadShaAsync(request.Branch, cancellationToken);
        }
        catch (GitException)
        {
            return Result.Success(_resolver.GetAvailableDomains());
        }

        if (sha is null)
            return Result.Success(_resolver.GetAvailableDomains());

        // This source is released in the finally block below, and only if it implements
        // IDisposable.
        source = _contentSourceFactory.OpenAtSha(rootPath, sha);
        try
        {
            // ToList reads every domain while the source is still open. A lazy sequence returned
            // as-is would be enumerated only after the source had been disposed.
            var branchDomains = _resolver.GetAvailableDomains(source).ToList();
            return Result.Success((IEnumerable<DomainInfo>)branchDomains);
        }
        finally
        {
            (source as IDisposable)?.Dispose();
        }
    }
}
