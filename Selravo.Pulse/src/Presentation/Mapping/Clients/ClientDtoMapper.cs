using Selravo.Pulse.Domain.Clients;
using Selravo.Pulse.Shared.Clients;

namespace Selravo.Pulse.Presentation.Mapping.Clients;

/// <summary>
/// Maps the Clients <see cref="Client"/> domain entity to/from the shared <see cref="ClientDto"/>.
/// </summary>
public static class ClientDtoMapper
{
    /// <summary>
    /// Surfaces a client for the admin REST surface. <c>ClientSecret</c> is carried so the admin
    /// clients screen can show and regenerate the secret.
    /// </summary>
    public static ClientDto ToDto(Client domain) => new()
    {
        ClientId = domain.Id,
        ClientSecret = domain.ClientSecret,
        RedirectUris = domain.RedirectUris,
        Audiences = domain.Audiences,
        GrantTypes = domain.GrantTypes,
        Scopes = domain.Scopes,
        TokenExpiry = domain.TokenExpiry,
        RefreshTokenExpiry = domain.RefreshTokenExpiry,
        Enabled = domain.Enabled,
        CreatedAt = domain.CreatedAt,
    };

    /// <summary>
    /// Rebuilds a <see cref="Client"/> from a shared DTO, preserving the persisted primary key string
    /// (<paramref name="id"/>). Missing collection/int/bool/date fields fall back to the
    /// <see cref="Client.Create"/> defaults of a freshly minted client.
    /// </summary>
    public static Client FromDto(string id, ClientDto dto)
    {
        // Built only to borrow fallback values for fields the DTO leaves null; its own id is
        // discarded and Id is taken from the parameter.
        var defaults = Client.Create(dto.ClientId);

        // A null ClientSecret takes the fresh client's secret from Create, so a partial DTO can
        // end up with a newly made secret rather than the stored one.
        return new Client
        {
            Id = id,
            ClientSecret = dto.ClientSecret ?? defaults.ClientSecret,
            RedirectUris = dto.RedirectUris ?? defaults.RedirectUris,
            Audiences = dto.Audiences ?? defaults.Audiences,
            GrantTypes = dto.GrantTypes ?? defaults.GrantTypes,
            Scopes = dto.Scopes ?? defaults.Scopes,
            TokenExpiry = dto.TokenExpiry ?? defaults.TokenExpiry,
            RefreshTokenExpiry = dto.RefreshTokenExpiry ?? defaults.RefreshTokenExpiry,
            Enabled = dto.Enabled ?? defaults.Enabled,
            CreatedAt = dto.CreatedAt ?? defaults.CreatedAt,
        };
    }
}
