/*
 * Deletes a client by id: it looks the client up first and returns a not-found failure when the
 * lookup yields null, so DeleteAsync runs only for an id that is stored.
 */
using MediatR;
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;

namespace Selravo.Pulse.Application.Clients;

public record DeleteClientCommand(string ClientId) : ICommand;

internal sealed class DeleteClientCommandHandler(IPulse pulse)
  : ICommandHandler<DeleteClientCommand>
{
  private const string Entity = "Client";
  private readonly IPulse _pulse = pulse;

  public async Task<Result> Handle(
      DeleteClientCommand request,
      CancellationToken cancellationToken)
  {
    var client = await _pulse.Clients.GetAsync(request.ClientId);

    if (client is null)
    {
      return Result.Failure<bool>(
          Error.EntityNotFound(Entity, request.ClientId.ToString()));
    }

    await _pulse.Clients.DeleteAsync(request.ClientId);

    return Result.Success();
  }
}
