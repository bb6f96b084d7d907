/*
 * Carries a token response, mapping its snake_case JSON fields such as access_token and expires_in
 * onto properties and giving each a Swagger schema title.
 */
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Pulse.Shared.Auth;

[SwaggerSchema(Title= "Token Request")]
public struct TokenResponseDto
{
    [JsonPropertyName("access_token")]
    [SwaggerSchema(Title= "Access Token")]
    public string AccessToken { get; init; }

    [JsonPropertyName("token_type")]        
    [SwaggerSchema(Title = "Token Type")]
    public string TokenType { get; init; }
    
    /// <summary>
    /// Non-nullable, so a response without expires_in reads as 0, while the nullable refresh and
    /// not-before fields stay null.
    /// </summary>
    [JsonPropertyName("expires_in")]
    [SwaggerSchema(Title = "Expires In (seconds)")]
    public int ExpiresIn { get; init; }
    
    [JsonPropertyName("refresh_expires_in")]
    [SwaggerSchema(Title = "Refresh Expires In (seconds)")]
    public int? RefreshExpiresIn { get; init; }
    
    [JsonPropertyName("not_before_policy")]
    [SwaggerSchema(Title = "Not Before Policy")]
    public int? NotBeforePolicy { get; init; }
    
    [JsonPropertyName("scope")]
    [SwaggerSchema(Title = "Scope")]
    public string Scope { get; init; }
    
    /// <summary>
    /// Unlike the init-only fields above, this and RefreshToken can be reassigned on an existing
    /// value.
    /// </summary>
    [JsonPropertyName("id_token")]
    [SwaggerSchema(Title = "Id Token")]
    public string IdToken { get; set; }
    
    [JsonPropertyName("refresh_token")]
    [SwaggerSchema(Title = "Refresh Token")]
    public string RefreshToken { get; set; }
}
