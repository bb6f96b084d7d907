/*
 * Looks up one enum type in a domain branch through the orchestrator's cached read path. It
 * accepts a bare name or a URN and fails with EntityNotFound when nothing resolves.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Atlas.Infrastructure;
using Selravo.Atlas.Infrastructure.Persistence;
using Selravo.Atlas.Infrastructure.Persistence.Models;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Atlas.Application.V2.Domains.EnumTypes;

internal sealed class GetDomainEnumTypeQueryHandler(
    IAtlasWriteOrchestrator orchestrator)
    : IQueryHandler<GetDomainEnumTypeQuery, EnumerationType>
{
    public async Task<Result<EnumerationType>> Handle(GetDomainEnumTypeQuery request, CancellationToken ct)
    {
        return await orchestrator.ExecuteCachedDomainReadAsync(
            request.Domain, request.Branch,
            query: persistence =>
            {
                // The resolver gets an existence check plus every enum type URI in the ontology,
                // and may return null, which is handled below.
                var uri = UrnHelper.ResolveToExistingUri(
                    request.Domain, request.Name,
                    candidate => persistence.Ontology.GetEnumType(candidate) is not null,
                    persistence.Ontology.GetEnumTypes().Select(e => e.Uri));

                var enumType = uri is null ? null : persistence.Ontology.GetEnumType(uri);
                // The not-found error reports the caller's original name, not a resolved URI.
                return enumType is null
                    ? Result.Failure<EnumerationType>(Error.EntityNotFound("EnumType", request.Name))
                    : Result.Success(enumType);
            },
            ct);
    }
}
