/*
 * Describes one note as it crosses the API: an immutable struct whose nullable, init-only
 * properties are written and read under short JSON keys, with Swagger titles for the schema.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Notes;

[SwaggerSchema(Title = "Note")]
public readonly struct NoteDto
{
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Id")] public string? Id { get; init; }
   [JsonPropertyName("uid")]
   [SwaggerSchema(Title = "User Id")] public string? UserId { get; init; }
   [JsonPropertyName("un")]
   [SwaggerSchema(Title = "User Name")] public string? UserName { get; init; }
   [JsonPropertyName("m")]
   [SwaggerSchema(Title = "Message")] public string? Message { get; init; }
   /// <summary>
   /// Visibility is a bare integer with no enum or range check here, so any value round-trips
   /// unchanged.
   /// </summary>
   [JsonPropertyName("v")]
   [SwaggerSchema(Title = "Visibility")] public int? Visibility { get; init; }
   [JsonPropertyName("cd")]
   [SwaggerSchema(Title = "Created At")]
   [Display(Name = "Created At")] public DateTime? CreatedAt { get; init; }
   [JsonPropertyName("ud")]
   [SwaggerSchema(Title = "Updated At")]
   [Display(Name = "Updated At")] public DateTime? UpdatedAt { get; init; }
}
