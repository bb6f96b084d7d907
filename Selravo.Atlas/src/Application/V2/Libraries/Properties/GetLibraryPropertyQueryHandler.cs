/*
 * Looks up a single property by turning the library and short name into a URI and reading it from
 * the branch's ontology. A missing definition becomes a not-found failure instead of a null
 * success.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

internal sealed class GetLibraryPropertyQueryHandler(
    IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetLibraryPropertyQuery, PropertyDefinition>
{
    public async Task<Result<PropertyDefinition>> Handle(
        GetLibraryPropertyQuery request, CancellationToken ct)
    {
        return await orchestrator.ExecuteLibraryReadAsync(request.Library, request.Branch,
            persistence =>
            {
                // The lookup key is the built URI, not the raw name, so the same name in another
                // library resolves to a different entry.
                string uri = UrnHelper.BuildUri(request.Library, request.Name);
                PropertyDefinition? def = persistence.Ontology.GetProperty(uri);
                // The not-found error reports the name the caller passed rather than the built
                // URI, so the message matches the request.
                if (def is null)
                    return Result.Failure<PropertyDefinition>(
                        Error.EntityNotFound("Property", request.Name));
                return Result.Success<PropertyDefinition>(def);
            },
            ct);
    }
}
