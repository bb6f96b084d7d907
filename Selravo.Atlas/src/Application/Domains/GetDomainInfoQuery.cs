/*
 * Resolves a domain name to its directory and reports whether that directory holds
 * ontology.jsonld, plus the description read from that path. An unresolved name fails with the
 * domain-not-found error, and all file work runs synchronously inside a completed task.
 */
using MediatR;
using System.IO;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Get information about a specific domain
/// </summary>
public sealed record GetDomainInfoQuery(string Domain) : IQuery<DomainInfo>;

internal sealed class GetDomainInfoQueryHandler : IQueryHandler<GetDomainInfoQuery, DomainInfo>
{
    private readonly IDomainResolver _resolver;

    public GetDomainInfoQueryHandler(IDomainResolver resolver)
    {
        _resolver = resolver;
    }

    public Task<Result<DomainInfo>> Handle(GetDomainInfoQuery request, CancellationToken cancellationToken)
    {
        var domainPath = _resolver.ResolveDomainPath(request.Domain);
        if (domainPath == null)
            return Task.FromResult(Result.Failure<DomainInfo>(DomainErrors.DomainNotFound(request.Domain)));

        var ontologyPath = Path.Combine(domainPath, "ontology.jsonld");
        var hasOntology = File.Exists(ontologyPath);
        // The reader is handed the path whether or not the file exists; hasOntology alone records
        // existence.
        var description = OntologyMetadataReader.ReadDescriptionFromPath(ontologyPath);

        var result = new DomainInfo(request.Domain, domainPath, hasOntology, description);
        return Task.FromResult(Result.Success(result));
    }
}
