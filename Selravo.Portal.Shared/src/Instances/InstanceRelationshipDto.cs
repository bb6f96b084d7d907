using Swashbuckle.AspNetCore.Annotations;
using Selravo.Portal.Shared.Fields;
using Selravo.Portal.Shared.Logs;
using Selravo.Portal.Shared.Notes;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Instances;

/// <summary>
/// Relationship between instances.
/// </summary>
[SwaggerSchema(Title = "InstanceRelationship")]
public readonly struct InstanceRelationshipDto
{
    /// <summary>
    /// Identifier.
    /// </summary>
    [JsonPropertyName("id")]
    [SwaggerSchema(Title = "Id")]
    public string Id { get; init; }

    /// <summary>
    /// Source instance id.
    /// </summary>
    [JsonPropertyName("sid")]
    [SwaggerSchema(Title = "Source Instance Id")]
    public string SourceInstanceId { get; init; }

    /// <summary>
    /// Target instance id.
    /// </summary>
    [JsonPropertyName("tid")]
    [SwaggerSchema(Title = "Target Instance Id")]
    public string TargetInstanceId { get; init; }

    /// <summary>
    /// Relationship type code.
    /// </summary>
    [JsonPropertyName("t")]
    [SwaggerSchema(Title = "Relationship Type")]
    public int? RelationshipType { get; init; }

    /// <summary>
    /// Custom fields.
    /// </summary>
    [JsonPropertyName("fl")]
    [SwaggerSchema(Title = "Fields")]
    public List<FieldDto> Fields { get; init; }

    /// <summary>
    /// Notes list.
    /// </summary>
    [JsonPropertyName("nl")]
    [SwaggerSchema(Title = "Notes")]
    public List<NoteDto> Notes { get; init; }

    /// <summary>
    /// Logs list.
    /// </summary>
    [JsonPropertyName("ll")]
    [SwaggerSchema(Title = "Logs")]
    public List<LogDto> Logs { get; init; }

    /// <summary>
    /// Creation timestamp.
    /// </summary>
    [JsonPropertyName("cd")]
    [SwaggerSchema(Title = "Created At")]
    [Display(Name = "Created At")]
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// Update timestamp.
    /// </summary>
    [JsonPropertyName("ud")]
    [SwaggerSchema(Title = "Updated At")]
    [Display(Name = "Updated At")]
    public DateTime? UpdatedAt { get; init; }
}
