/*
 * Adds a new client from a ClientDto after three checks run in order: the id must pass
 * IsValidClientId, no requested audience may be reserved, and no stored client may already have
 * that id. The first failing check returns a failure Result and nothing is stored; otherwise
 * missing settings get defaults, the client is saved, and the stored client is mapped back to a
 * DTO.
 */
using System.Linq;
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Application.Auth;
using Selravo.Pulse.Domain.Auth;
using Selravo.Pulse.Domain.Clients;
using Selravo.Pulse.Extensions;
using Selravo.Pulse.Presentation.Mapping.Clients;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Application.Clients;

public record AddClientCommand(ClientDto Client) : ICommand<ClientDto>;

internal sealed class AddClientCommandHandler(IPulse pulse)
  : ICommandHandler<AddClientCommand, ClientDto>
{
  private const string Entity = "Client";
  private readonly IPulse _pulse = pulse;

  public async Task<Result<ClientDto>> Handle(
      AddClientCommand request,
      CancellationToken cancellationToken)
  {
    if (!request.Client.ClientId.IsValidClientId())
    {
      return Result.Failure<ClientDto>(
          Error.EntityInvalidName(Entity, request.Client.ClientId));
    }

    var reserved = ReservedAudiences.FirstReserved(request.Client.Audiences);
    if (reserved is not null)
    {
      return Result.Failure<ClientDto>(AuthErrors.ReservedAudience(reserved));
    }

    // The duplicate check loads every stored client and scans the list for one whose Id equals the
    // requested ClientId.
    var existing = await _pulse.Clients.GetAllAsync();
    var existingClient = existing.FirstOrDefault(e => e.Id == request.Client.ClientId);

    if (existingClient is not null)
    {
      return Result.Failure<ClientDto>(
          Error.EntityAlreadyExists(Entity, request.Client.ClientId));
    }

    var client = Client.Create(request.Client.ClientId);
    // Null lists become empty and null settings take the defaults below; Enabled defaults to true,
    // so a new client is active unless the DTO sets it to false.
    client.RedirectUris = request.Client.RedirectUris ?? [];
    client.Audiences = request.Client.Audiences ?? [];
    client.GrantTypes = request.Client.GrantTypes ?? [];
    client.Scopes = request.Client.Scopes ?? [];
    client.TokenExpiry = request.Client.TokenExpiry ?? 3600;
    client.RefreshTokenExpiry = request.Client.RefreshTokenExpiry ?? 604800;
    client.Enabled = request.Client.Enabled ?? true;

    await _pulse.Clients.AddAsync(client);
    var clientDto = ClientDtoMapper.ToDto(client);

    return Result.Success(clientDto);
  }
}
