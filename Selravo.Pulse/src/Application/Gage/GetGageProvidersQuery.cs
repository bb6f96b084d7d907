/*
 * Lists every model provider by reading the whole provider store. Each entity is mapped to a DTO
 * with the same mapper the single-provider query uses.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Shared.Gage;

namespace Selravo.Pulse.Application.Gage;

/// <summary>Lists all Gage model providers.</summary>
public record GetGageProvidersQuery : IQuery<List<GageProviderDto>>;

/// <summary>Retrieves all Gage model providers.</summary>
internal sealed class GetGageProvidersQueryHandler : IQueryHandler<GetGageProvidersQuery, List<GageProviderDto>>
{
    private readonly IPulse _pulse;

    public GetGageProvidersQueryHandler(IPulse pulse) => _pulse = pulse;

    public async Task<Result<List<GageProviderDto>>> Handle(GetGageProvidersQuery request, CancellationToken cancellationToken)
    {
        var entities = await _pulse.GageProviders.GetAllAsync();
        // Mapping keeps the store's order and count, so an empty store yields a successful empty
        // list rather than a failure.
        return Result.Success(entities
            .Select(Selravo.Pulse.Presentation.Mapping.Gage.GageProviderDtoMapper.ToDto)
            .ToList());
    }
}
