/*
 * Outcome for one license in a bulk license operation. It is serialized under the short keys id,
 * ok, nid and err, with Swagger titles describing each key.
 */
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Licenses;

[SwaggerSchema(Title = "Bulk License Result")]
public readonly struct BulkLicenseResultDto
{
  [JsonPropertyName("id"), SwaggerSchema(Title = "License Id")]         public string LicenseId { get; init; }
  [JsonPropertyName("ok"),  SwaggerSchema(Title = "Success")]           public bool   Success { get; init; }
  /// <summary>
  /// Nullable, unlike LicenseId, so the JSON may carry null under nid.
  /// </summary>
  [JsonPropertyName("nid"), SwaggerSchema(Title = "New License Id")]    public string? NewLicenseId { get; init; }
  [JsonPropertyName("err"), SwaggerSchema(Title = "Error")]             public string? Error { get; init; }
}
