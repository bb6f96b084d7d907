using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Request body for completing a Selravo+ profile.
/// </summary>
[SwaggerSchema(Title = "Complete Profile")]
public readonly struct CompleteProfileDto
{
    /// <summary>
    /// First name.
    /// </summary>
    [JsonPropertyName("fn")]
    public string FirstName { get; init; }

    /// <summary>
    /// Last name.
    /// </summary>
    [JsonPropertyName("ln")]
    public string LastName { get; init; }

    /// <summary>
    /// Company or organization name.
    /// </summary>
    [JsonPropertyName("co")]
    public string Company { get; init; }

    /// <summary>
    /// Job role or persona.
    /// </summary>
    [JsonPropertyName("ps")]
    public string Persona { get; init; }

    /// <summary>
    /// Industry.
    /// </summary>
    [JsonPropertyName("ind")]
    public string Industry { get; init; }

    /// <summary>
    /// Region.
    /// </summary>
    [JsonPropertyName("rg")]
    public string Region { get; init; }
}
