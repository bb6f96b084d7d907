/*
 * Looks up one model provider by id in the pulse's provider store. It returns either a mapped DTO
 * or an entity-not-found failure result, so a missing provider is reported through the result
 * rather than an exception.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Retrieves a Gage model provider by identifier.</summary>
public record GetGageProviderQuery(string Id) : IQuery<GageProviderDto>;

/// <summary>Handles <see cref="GetGageProviderQuery"/>.</summary>
internal sealed class GetGageProviderQueryHandler : IQueryHandler<GetGageProviderQuery, GageProviderDto>
{
    /// <summary>
    /// Entity name reported in the not-found error, together with the requested id.
    /// </summary>
    private const string Entity = "GageProvider";
    private readonly IPulse _pulse;

    public GetGageProviderQueryHandler(IPulse pulse) => _pulse = pulse;

    public async Task<Result<GageProviderDto>> Handle(GetGageProviderQuery request, CancellationToken cancellationToken)
    {
        var entity = await _pulse.GageProviders.GetAsync(request.Id);

        // A null lookup result means no provider has that id. For example, Id "p1" being absent
        // yields the error EntityNotFound("GageProvider", "p1").
        return entity is null
            ? Result.Failure<GageProviderDto>(Error.EntityNotFound(Entity, request.Id))
            : Result.Success(Selravo.Pulse.Presentation.Mapping.Gage.GageProviderDtoMapper.ToDto(entity));
    }
}
