/*
 * Updates a stored client from a DTO after checking that the DTO's client id is valid and that
 * none of its audiences are reserved. A missing secret or creation date falls back to the stored
 * value, and the last-connected time is always kept from storage.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Auth;
using Selravo.Pulse.Domain.Auth;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Presentation.Mapping.Clients;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Application.Clients;

public record UpdateClientCommand(string ClientId, ClientDto Client) : ICommand;

internal sealed class UpdateClientCommandHandler : ICommandHandler<UpdateClientCommand>
{
    private const string Entity = "Client";
    private readonly IPulse _pulse;

    public UpdateClientCommandHandler(IPulse pulse)
    {
        _pulse = pulse;
    }

    public async Task<Result> Handle(UpdateClientCommand request, CancellationToken cancellationToken)
    {
        // The id validated here comes from the DTO body, while the lookup and the save use the
        // command's ClientId.
        if (!request.Client.ClientId.IsValidClientId())
            return Result.Failure<ClientDto>(Selravo.Core.Domain.Abstractions.Error.EntityInvalidName(Entity, request.Client.ClientId));

        if (ReservedAudiences.FirstReserved(request.Client.Audiences) is { } reservedAud)
            return Result.Failure<ClientDto>(AuthErrors.ReservedAudience(reservedAud));

        var existing = await _pulse.Clients.GetAsync(request.ClientId);

        if (existing is null)
            return Result.Failure<ClientDto>(Selravo.Core.Domain.Abstractions.Error.EntityNotFound(Entity,
                request.ClientId.ToString()));

        // A null secret or creation date means keep the stored one. For example, a request sent
        // without a secret leaves the existing secret unchanged.
        var dto = request.Client with
        {
            ClientSecret = request.Client.ClientSecret ?? existing.ClientSecret,
            CreatedAt = request.Client.CreatedAt ?? existing.CreatedAt
        };

        var client = ClientDtoMapper.FromDto(request.ClientId, dto);
        client.LastConnectedAt = existing.LastConnectedAt;

        await _pulse.Clients.UpdateAsync(client);

        return Result.Success();
    }
}
