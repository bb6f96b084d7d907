/*
 * Rotates a client's secret by loading the client by id and replacing its secret with a fresh GUID
 * string. The rebuilt client is saved, and the returned DTO carries the new secret so the caller
 * can read it.
 */
using Selravo.Core.Application.Abstractions.Commands;
using Selravo.Core.Domain.Abstractions;
using Selravo.Pulse.Domain.Clients;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Application.Clients;

public record RotateClientSecretCommand(string ClientId) : ICommand<ClientDto>;

internal sealed class RotateClientSecretCommandHandler : ICommandHandler<RotateClientSecretCommand, ClientDto>
{
    private const string Entity = "Client";
    private readonly IPulse _pulse;

    public RotateClientSecretCommandHandler(IPulse pulse)
    {
        _pulse = pulse;
    }

    public async Task<Result<ClientDto>> Handle(RotateClientSecretCommand request,
        CancellationToken cancellationToken)
    {
        var existing = await _pulse.Clients.GetAsync(request.ClientId);

        if (existing is null)
            return Result.Failure<ClientDto>(Error.EntityNotFound(Entity, request.ClientId));

        // The new secret is a random GUID in its default 36-character hyphenated form.
        var newSecret = Guid.NewGuid().ToString();

        // A new Client is built instead of mutating the loaded one, copying every other property
        // from the stored record. Any property later added to Client must be copied here too, or
        // it is lost on rotation.
        var toRotate = new Client
        {
            Id = existing.Id,
            ClientSecret = newSecret,
            RedirectUris = existing.RedirectUris,
            Audiences = existing.Audiences,
            GrantTypes = existing.GrantTypes,
            Scopes = existing.Scopes,
            TokenExpiry = existing.TokenExpiry,
            RefreshTokenExpiry = existing.RefreshTokenExpiry,
            Enabled = existing.Enabled,
            CreatedAt = existing.CreatedAt,
            LastConnectedAt = existing.LastConnectedAt
        };

        await _pulse.Clients.UpdateAsync(toRotate);

        // The response is built from the loaded values plus the new secret, not reread after the
        // update, and it leaves out LastConnectedAt.
        var dto = new ClientDto
        {
            ClientId = existing.Id,
            ClientSecret = newSecret,
            RedirectUris = existing.RedirectUris,
            Audiences = existing.Audiences,
            GrantTypes = existing.GrantTypes,
            Scopes = existing.Scopes,
            TokenExpiry = existing.TokenExpiry,
            RefreshTokenExpiry = existing.RefreshTokenExpiry,
            Enabled = existing.Enabled,
            CreatedAt = existing.CreatedAt
        };

        return Result.Success(dto);
    }
}
