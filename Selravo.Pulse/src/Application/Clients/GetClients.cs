/*
 * Lists every client from the Pulse client store, mapping each one through the same DTO mapper
 * used for single lookups.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Presentation.Mapping.Clients;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Application.Clients;

public record GetClientsQuery : IQuery<List<ClientDto>>;

internal sealed class GetAllClientsQueryHandler : IQueryHandler<GetClientsQuery, List<ClientDto>>
{
    private readonly IPulse _pulse;

    public GetAllClientsQueryHandler(IPulse pulse)
    {
        _pulse = pulse;
    }

    public async Task<Result<List<ClientDto>>> Handle(GetClientsQuery request,
        CancellationToken cancellationToken)
    {
        var clients = await _pulse.Clients.GetAllAsync();

        // An empty store yields an empty list, which is still reported as success; no paging or
        // filtering is applied.
        var clientsDto = clients.Select(c => ClientDtoMapper.ToDto(c)).ToList();

        return Result.Success(clientsDto);
    }
}
