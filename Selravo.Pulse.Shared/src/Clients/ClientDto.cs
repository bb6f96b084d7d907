/*
 * Describes a client registration under short JSON keys such as cid, cs and ru, giving each field
 * a Swagger title and a data-annotations display name for the same label.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Pulse.Shared.Clients;

[SwaggerSchema(Title= "Client")]
public readonly struct ClientDto
{
    /// <summary>
    /// The only required member, so an object initializer must set it; every other member may be
    /// left null.
    /// </summary>
    [JsonPropertyName("cid")]
    [SwaggerSchema(Title= "Client Id")]
    [Display(Name="Client Id")]
    public required string ClientId { get; init; }

    /// <summary>
    /// The password format marks the secret as a password field in the Swagger schema, and it may
    /// be null.
    /// </summary>
    [JsonPropertyName("cs")]
    [SwaggerSchema(Title = "Client Secret", Format="password")]
    [Display(Name="Client Secret")]
    public string? ClientSecret { get; init; }
    
    [JsonPropertyName("ru")]
    [SwaggerSchema(Title = "Redirect Urls")]
    [Display(Name="Redirect Urls")]
    public List<string>? RedirectUris { get; init; }    
    
    [JsonPropertyName("aud")]
    [SwaggerSchema(Title = "Allowed Audiences")]
    [Display(Name="Allowed Audiences")]
    public List<string>? Audiences { get; init; }
    
    [JsonPropertyName("gt")]
    [SwaggerSchema(Title = "Grant Types")]
    [Display(Name="Grant Types")]
    public List<string>? GrantTypes { get; init; }
    
    [JsonPropertyName("sl")]
    [SwaggerSchema(Title = "Scopes")]
    [Display(Name="Scopes")]
    public List<string>? Scopes { get; init; }

    /// <summary>
    /// Both lifetimes are in seconds, and null leaves a lifetime unspecified rather than zero.
    /// </summary>
    [JsonPropertyName("te")]
    [SwaggerSchema(Title = "Token Expiry (seconds)")]
    [Display(Name="Token Expiry (seconds)")]
    public int? TokenExpiry { get; init; }
    
    [JsonPropertyName("re")]
    [SwaggerSchema(Title = "Refresh Token Expiry (seconds)")]
    [Display(Name="Refresh Token Expiry (seconds)")]
    public int? RefreshTokenExpiry { get; init; }
    
    /// <summary>
    /// Nullable, so it holds three states: true, false or unset.
    /// </summary>
    [JsonPropertyName("en")]
    [SwaggerSchema(Title = "Enabled")]
    [Display(Name="Enabled")]
    public bool? Enabled { get; init; }    
    
    [JsonPropertyName("cd")]
    [SwaggerSchema(Title = "Date and time created")]
    [Display(Name="Date and time created")]
    public DateTime? CreatedAt { get; init; }
}
