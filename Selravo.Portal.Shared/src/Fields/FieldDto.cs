using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Fields;

/// <summary>
/// Custom field pair.
/// </summary>
[SwaggerSchema(Title = "Field")]
public readonly struct FieldDto
{
    /// <summary>
    /// Field name.
    /// </summary>
    [JsonPropertyName("n")]
    [SwaggerSchema(Title = "Name")]
    public string Name { get; init; }

    /// <summary>
    /// Field value.
    /// </summary>
    [JsonPropertyName("v")]
    [SwaggerSchema(Title = "Value")]
    public string Value { get; init; }


    /// <summary>
    /// Visibility code.
    /// </summary>
    [JsonPropertyName("vi")]
    [SwaggerSchema(Title = "Visibility")]
    public int? Visibility { get; init; }
}
