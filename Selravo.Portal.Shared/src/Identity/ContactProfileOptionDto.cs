using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Picklist option for the Selravo+ contact profile wizard.
/// </summary>
[SwaggerSchema(Title = "Contact Profile Option")]
public readonly struct ContactProfileOptionDto
{
    /// <summary>
    /// Stored value.
    /// </summary>
    [JsonPropertyName("v")]
    public string Value { get; init; }

    /// <summary>
    /// Display label.
    /// </summary>
    [JsonPropertyName("l")]
    public string Label { get; init; }
}
