using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Partial update for the user profile.
/// </summary>
[SwaggerSchema(Title = "Patch Profile")]
public readonly struct PatchProfileDto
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
}
