/*
 * Answers the list query through the orchestrator's library read path and returns the ontology's
 * properties after dropping the vocabulary ones. Nothing in this handler writes.
 */
using MediatR;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Libraries.Properties;

internal sealed class GetLibraryPropertiesQueryHandler(IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetLibraryPropertiesQuery, IEnumerable<PropertyDefinition>>
{
    public async Task<Result<IEnumerable<PropertyDefinition>>> Handle(
        GetLibraryPropertiesQuery request, CancellationToken ct)
    {
        // `Where` is deferred, so the filter runs when the caller enumerates the result, not
        // inside this delegate.
        return await orchestrator.ExecuteLibraryReadAsync(request.Library, request.Branch,
            persistence => Result.Success<IEnumerable<PropertyDefinition>>(
                persistence.Ontology.GetProperties()
                    .Where(p => !p.Uri.StartsWith("urn:atlas:vocab:", StringComparison.Ordinal))),
            ct);
    }
}
