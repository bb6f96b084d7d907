
namespace Selravo.Pulse.App;

/// <summary>
/// View model for a Pulse client, including expiry and enabled flags.
/// </summary>
public sealed record ClientDetailDto(
    string ClientId,
    List<string> GrantTypes,
    List<string> Scopes,
    List<string> RedirectUris,
    List<string> Audiences,
    int? TokenExpiry,
    int? RefreshTokenExpiry,
    bool? Enabled,
    string? ClientSecret = null);
