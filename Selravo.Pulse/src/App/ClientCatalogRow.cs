
namespace Selravo.Pulse.App;

/// <summary>
/// Client catalog row projection for the clients admin page.
/// </summary>
public sealed record ClientCatalogRow(
    string ClientId,
    List<string> GrantTypes,
    List<string> Scopes,
    List<string> RedirectUris,
    List<string> Audiences,
    int? TokenExpiry,
    int? RefreshTokenExpiry,
    bool? Enabled,
    string? ClientSecret = null);
