/*
 * Looks up one Domain Function on a domain branch by its name. The handler hands a read callback
 * to the orchestrator for the requested domain and branch. Inside that callback the name is turned
 * into a function URI and looked up in the ontology, and the outcome comes back as a Result.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.Functions;

/// <summary>
/// Get one Domain Function by name from a domain branch.
/// </summary>
public record GetDomainFunctionQuery(string Domain, string Branch, string Name)
    : IQuery<FunctionDefinition>;

internal sealed class GetDomainFunctionQueryHandler
    : IQueryHandler<GetDomainFunctionQuery, FunctionDefinition>
{
    private readonly IAtlasWriteOrchestrator _orchestrator;

    public GetDomainFunctionQueryHandler(IAtlasWriteOrchestrator orchestrator) =>
        _orchestrator = orchestrator;

    public async Task<Result<FunctionDefinition>> Handle(GetDomainFunctionQuery request, CancellationToken ct)
    {
        return await _orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain,
            request.Branch,
            persistence =>
            {
                // GetFunction takes a URI rather than a bare name, so the name is first combined
                // with the domain.
                var uri = UrnHelper.BuildUri(request.Domain, request.Name);
                var fn = persistence.Ontology.GetFunction(uri);
                // A missing function becomes a failed Result that names the requested function
                // name, not the built URI.
                return fn is not null
                    ? Result.Success(fn)
                    : Result.Failure<FunctionDefinition>(
                        Error.EntityNotFound("Function", request.Name));
            },
            ct);
    }
}
