/*
 * Resolves a domain name to its directory, loads it into the shared persistence object, and
 * returns how many node types the loaded ontology contains. Resolution comes first, so an unknown
 * name fails with Domain.NotFound without changing what persistence holds.
 */
using MediatR;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Load a domain into memory for fast access
/// </summary>
public sealed record LoadDomainCommand(string DomainName) : ICommand<int>;

/// <summary>
/// Handler for loading a domain
/// </summary>
public sealed class LoadDomainCommandHandler : ICommandHandler<LoadDomainCommand, int>
{
    private readonly IDomainResolver _resolver;
    private readonly AtlasPersistence _persistence;

    public LoadDomainCommandHandler(
        IDomainResolver resolver,
        AtlasPersistence persistence)
    {
        _resolver = resolver;
        _persistence = persistence;
    }

    public Task<Result<int>> Handle(LoadDomainCommand request, CancellationToken cancellationToken)
    {
        // Resolve domain path
        var domainPath = _resolver.ResolveDomainPath(request.DomainName);
        if (domainPath == null)
        {
            return Task.FromResult(Result.Failure<int>(
                new Error("Domain.NotFound", $"Domain '{request.DomainName}' not found", ErrorType.NotFound)));
        }

        _persistence.LoadDomain(domainPath, request.DomainName);
        // The count is read after LoadDomain, so it reflects the newly loaded ontology; the status
        // query computes the same figure for a loaded domain.
        var nodeTypeCount = _persistence.Ontology.GetNodeTypes().Count();

        return Task.FromResult(Result.Success(nodeTypeCount));
    }
}
