using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Organizations;

/// <summary>
/// Request body for creating a new organization API key.
/// </summary>
[SwaggerSchema(Title = "Create API Key")]
public readonly struct ApiKeyCreateDto
{
   /// <summary>Human-readable description of what the key is used for.</summary>
   [JsonPropertyName("d")]
   [SwaggerSchema(Title = "Description")] public string? Description { get; init; }
}

/// <summary>
/// Response body returned when a new API key is created, including the plaintext <see cref="Value"/>.
/// </summary>
[SwaggerSchema(Title = "API Key (Created)")]
public readonly struct ApiKeyCreatedDto
{
   /// <summary>
   /// Short JSON names are the wire contract; keep them stable across server and clients.
   /// </summary>
   [JsonPropertyName("id")]
   public string? Id { get; init; }
   /// <summary>
   /// The plaintext key appears only in this creation response; the metadata shape has no field for
   /// it.
   /// </summary>
   [JsonPropertyName("v")]
   public string? Value { get; init; }
   [JsonPropertyName("d")]
   public string? Description { get; init; }
   /// <summary>
   /// Not nullable, so an absent value deserializes to DateTime's default rather than null.
   /// </summary>
   [JsonPropertyName("cd")]
   public DateTime CreatedAt { get; init; }
}

/// <summary>
/// API key record as returned by listing endpoints -- without the plaintext value.
/// </summary>
[SwaggerSchema(Title = "API Key (Metadata)")]
public readonly struct ApiKeyMetadataDto
{
   [JsonPropertyName("id")]
   public string? Id { get; init; }
   [JsonPropertyName("d")]
   public string? Description { get; init; }
   [JsonPropertyName("cd")]
   public DateTime CreatedAt { get; init; }
   /// <summary>
   /// Null when the key has never been used.
   /// </summary>
   [JsonPropertyName("ld")]
   public DateTime? LastUsedAt { get; init; }
}
