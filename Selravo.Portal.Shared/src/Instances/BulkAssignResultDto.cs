/*
 * Outcome for one instance in a bulk assign. It is serialized under the short JSON keys id, ok and
 * err, and documented for Swagger by title.
 */
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Instances;

[SwaggerSchema(Title = "Bulk Assign Result")]
public readonly struct BulkAssignResultDto
{
    [JsonPropertyName("id"), SwaggerSchema(Title = "Instance Id")]   public string  InstanceId { get; init; }
    [JsonPropertyName("ok"), SwaggerSchema(Title = "Success")]       public bool    Success { get; init; }
    /// <summary>
    /// Nullable, so a result can be serialized with err set to null.
    /// </summary>
    [JsonPropertyName("err"), SwaggerSchema(Title = "Error")]        public string? Error { get; init; }
}
