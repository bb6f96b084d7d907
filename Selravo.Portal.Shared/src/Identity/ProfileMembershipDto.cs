using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// User membership within an organization.
/// </summary>
[SwaggerSchema(Title = "Profile Membership")]
public readonly struct ProfileMembershipDto
{
    /// <summary>
    /// Organization identifier.
    /// </summary>
    [JsonPropertyName("id")]
    public string OrganizationId { get; init; }

    /// <summary>
    /// Organization name.
    /// </summary>
    [JsonPropertyName("n")]
    public string OrganizationName { get; init; }

    /// <summary>
    /// Role label.
    /// </summary>
    [JsonPropertyName("r")]
    public string Role { get; init; }

    /// <summary>
    /// Status string.
    /// </summary>
    [JsonPropertyName("st")]
    public string Status { get; init; }
}
