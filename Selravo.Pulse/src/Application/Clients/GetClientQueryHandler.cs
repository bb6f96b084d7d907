/*
 * Looks up one client by id in the Pulse client store and maps it to a DTO. When the store yields
 * null, the handler returns a not-found failure that carries the requested id.
 */
using Selravo.Core.Application.Abstractions.Queries;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Presentation.Mapping.Clients;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Application.Clients;

internal sealed class GetClientQueryHandler : IQueryHandler<GetClientQuery, ClientDto>
{
    private const string Entity = "Client";
    private readonly IPulse _pulse;

    public GetClientQueryHandler(IPulse pulse)
    {
        _pulse = pulse;
    }

    public async Task<Result<ClientDto>> Handle(GetClientQuery request,
        CancellationToken cancellationToken)
    {
        var client = await _pulse.Clients.GetAsync(request.ClientId);

        if (client is null)
            return Result.Failure<ClientDto>(Error.EntityNotFound(Entity, request.ClientId.ToString()));

        var clientDto = ClientDtoMapper.ToDto(client);

        // The DTO is returned directly and converted implicitly into a successful Result.
        return clientDto;
    }
}
