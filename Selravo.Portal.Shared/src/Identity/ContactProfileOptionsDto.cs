using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Configurable picklist options for the Selravo+ contact profile wizard.
/// </summary>
[SwaggerSchema(Title = "Contact Profile Options")]
public readonly struct ContactProfileOptionsDto
{
    /// <summary>
    /// Persona options.
    /// </summary>
    [JsonPropertyName("ps")]
    public List<ContactProfileOptionDto> Personas { get; init; }

    /// <summary>
    /// Industry options.
    /// </summary>
    [JsonPropertyName("ind")]
    public List<ContactProfileOptionDto> Industries { get; init; }

    /// <summary>
    /// Region options.
    /// </summary>
    [JsonPropertyName("rg")]
    public List<ContactProfileOptionDto> Regions { get; init; }
}
