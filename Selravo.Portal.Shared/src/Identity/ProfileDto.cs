using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Public profile payload for an upstream user.
/// </summary>
[SwaggerSchema(Title = "Profile")]
public readonly struct ProfileDto
{
    /// <summary>
    /// Upstream user id.
    /// </summary>
    [JsonPropertyName("uid")]
    public string UserId { get; init; }

    /// <summary>
    /// Email.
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
    /// Organization memberships.
    /// </summary>
    [JsonPropertyName("m")]
    public List<ProfileMembershipDto> Memberships { get; init; }
}
