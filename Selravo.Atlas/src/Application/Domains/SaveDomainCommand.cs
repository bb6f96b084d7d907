/*
 * Writes the in-memory ontology back to disk for the domain currently held by the shared
 * persistence object. The loaded-name check runs before resolution, so a request for any other
 * name fails with Domain.NotLoaded (Conflict) even if that name would also not resolve.
 */
using MediatR;
using System.IO;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.Domains;

/// <summary>
/// Save the current domain to disk
/// </summary>
public sealed record SaveDomainCommand(string DomainName, string? OutputPath = null) : ICommand;

/// <summary>
/// Handler for saving a domain
/// </summary>
public sealed class SaveDomainCommandHandler : ICommandHandler<SaveDomainCommand>
{
    private readonly IDomainResolver _resolver;
    private readonly AtlasPersistence _persistence;

    public SaveDomainCommandHandler(
        IDomainResolver resolver,
        AtlasPersistence persistence)
    {
        _resolver = resolver;
        _persistence = persistence;
    }

    public Task<Result> Handle(SaveDomainCommand request, CancellationToken cancellationToken)
    {
        if (_persistence.CurrentDomainName != request.DomainName)
        {
            return Task.FromResult(Result.Failure(
                new Error("Domain.NotLoaded", $"Domain '{request.DomainName}' is not currently loaded", ErrorType.Conflict)));
        }

        // Resolve domain path
        var domainPath = _resolver.ResolveDomainPath(request.DomainName);
        if (domainPath == null)
        {
            return Task.FromResult(Result.Failure(
                new Error("Domain.NotFound", $"Domain '{request.DomainName}' not found", ErrorType.NotFound)));
        }

        // An explicit OutputPath is used as given, but the domain must still resolve first.
        // Otherwise the file lands at ontology.jsonld inside the domain directory, so
        // /data/domains/sales becomes /data/domains/sales/ontology.jsonld.
        var outputPath = request.OutputPath ?? Path.Combine(domainPath, "ontology.jsonld");
        _persistence.SaveOntology(outputPath);

        return Task.FromResult(Result.Success());
    }
}
