using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Auth;

/// <summary>
/// Access token response.
/// </summary>
[SwaggerSchema(Title = "Token Request")]
public struct TokenResponseDto
{
    /// <summary>
    /// Access token string.
    /// </summary>
    [JsonPropertyName("access_token")]
    [SwaggerSchema(Title = "Access Token")]
    public string AccessToken { get; init; }

    /// <summary>
    /// Token type (usually "Bearer").
    /// </summary>
    [JsonPropertyName("token_type")]
    [SwaggerSchema(Title = "Token Type")]
    public string TokenType { get; init; }

    /// <summary>
    /// Seconds until expiration.
    /// </summary>
    [JsonPropertyName("expires_in")]
    [SwaggerSchema(Title = "Expires In (seconds)")]
    public int ExpiresIn { get; init; }

    /// <summary>
    /// Seconds until refresh token expiration.
    /// </summary>
    [JsonPropertyName("refresh_expires_in")]
    [SwaggerSchema(Title = "Refresh Expires In (seconds)")]
    public int? RefreshExpiresIn { get; init; }

    /// <summary>
    /// Not-before policy timestamp for legacy token flows.
    /// </summary>
    [JsonPropertyName("not_before_policy")]
    [SwaggerSchema(Title = "Not Before Policy")]
    public int? NotBeforePolicy { get; init; }

    /// <summary>
    /// Authorized scopes.
    /// </summary>
    [JsonPropertyName("scope")]
    [SwaggerSchema(Title = "Scope")]
    public string Scope { get; init; }

    /// <summary>
    /// ID token for OpenID Connect flows.
    /// </summary>
    [JsonPropertyName("id_token")]
    [SwaggerSchema(Title = "Id Token")]
    public string IdToken { get; set; }

    /// <summary>
    /// Refresh token for renewing the access token.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    [SwaggerSchema(Title = "Refresh Token")]
    public string RefreshToken { get; set; }
}
