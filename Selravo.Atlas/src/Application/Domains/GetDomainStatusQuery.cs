/*
 * Reports a domain's status by resolving its directory and comparing its name with the one domain
 * the shared persistence object holds in memory. Only when the names match are the node-type
 * count, dirty flag and last-save time read from persistence; otherwise those fields stay null or
 * false. A name the resolver cannot map fails with Domain.NotFound before persistence is touched.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Get status of a specific domain
/// </summary>
public sealed record GetDomainStatusQuery(string DomainName) : IQuery<DomainStatus>;

/// <summary>
/// Handler for getting domain status
/// </summary>
public sealed class GetDomainStatusQueryHandler : IQueryHandler<GetDomainStatusQuery, DomainStatus>
{
    private readonly IDomainResolver _resolver;
    private readonly AtlasPersistence _persistence;

    public GetDomainStatusQueryHandler(
        IDomainResolver resolver,
        AtlasPersistence persistence)
    {
        _resolver = resolver;
        _persistence = persistence;
    }

    public Task<Result<DomainStatus>> Handle(GetDomainStatusQuery request, CancellationToken cancellationToken)
    {
        // Resolve domain path
        var domainPath = _resolver.ResolveDomainPath(request.DomainName);
        if (domainPath == null)
        {
            return Task.FromResult(Result.Failure<DomainStatus>(
                new Error("Domain.NotFound", $"Domain '{request.DomainName}' not found", ErrorType.NotFound)));
        }

        // String equality here is case-sensitive, so "Sales" does not match "sales". If
        // persistence holds "sales" and the query asks for "orders", the result has IsLoaded
        // false, NodeTypeCount null, IsDirty false and LastSavedAt null.
        var isLoaded = _persistence.CurrentDomainName == request.DomainName;

        int? nodeTypeCount = isLoaded
            ? _persistence.Ontology.GetNodeTypes().Count()
            : null;

        var status = new DomainStatus(
            DomainName: request.DomainName,
            Path: domainPath,
            IsLoaded: isLoaded,
            NodeTypeCount: nodeTypeCount,
            IsDirty: isLoaded && _persistence.IsDirty,
            LastSavedAt: isLoaded ? _persistence.LastSavedAt : null
        );

        return Task.FromResult(Result.Success(status));
    }
}
