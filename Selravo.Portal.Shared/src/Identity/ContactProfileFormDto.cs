using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Current contact-profile form state together with the configurable picklist options.
/// </summary>
[SwaggerSchema(Title = "Contact Profile Form")]
public readonly struct ContactProfileFormDto
{
    /// <summary>
    /// Account email.
    /// </summary>
    [JsonPropertyName("e")]
    public string Email { get; init; }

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
    /// Company.
    /// </summary>
    [JsonPropertyName("co")]
    public string Company { get; init; }

    /// <summary>
    /// Persona.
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

    /// <summary>
    /// Whether the form was pre-filled.
    /// </summary>
    [JsonPropertyName("pre")]
    public bool Prefilled { get; init; }

    /// <summary>
    /// Whether the contact profile is complete.
    /// </summary>
    [JsonPropertyName("done")]
    public bool Complete { get; init; }

    /// <summary>
    /// Configurable picklist options.
    /// </summary>
    [JsonPropertyName("opts")]
    public ContactProfileOptionsDto Options { get; init; }
}
