using System.Linq;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Identity;

/// <summary>
/// Identity session for the current user.
/// </summary>
[SwaggerSchema(Title = "Me")]
public readonly struct MeDto
{
    /// <summary>
    /// Upstream user id.
    /// </summary>
    [JsonPropertyName("uid")]
    [SwaggerSchema(Title = "User Id")]
    public string UserId { get; init; }

    /// <summary>
    /// Portal user id.
    /// </summary>
    [JsonPropertyName("pid")]
    [SwaggerSchema(Title = "Portal User Id")]
    public string PortalUserId { get; init; }

    /// <summary>
    /// Email.
    /// </summary>
    [JsonPropertyName("e")]
    [SwaggerSchema(Title = "Email")]
    public string Email { get; init; }

    /// <summary>
    /// First name.
    /// </summary>
    [JsonPropertyName("fn")]
    [SwaggerSchema(Title = "First Name")]
    public string FirstName { get; init; }

    /// <summary>
    /// Last name.
    /// </summary>
    [JsonPropertyName("ln")]
    [SwaggerSchema(Title = "Last Name")]
    public string LastName { get; init; }

    /// <summary>
    /// Composed display name.
    /// </summary>
    [JsonIgnore]
    public string Name
    {
        // The name is recomputed on every read and never sent over JSON, so clients get only the
        // parts and build it themselves.
        get
        {
            // Whitespace-only parts count as absent. When both parts are absent the result is
            // null, not an empty string.
            if (string.IsNullOrWhiteSpace(FirstName)
                && string.IsNullOrWhiteSpace(LastName))
            {
                return null;
            }

            // Blank parts are dropped before joining, so there is never a doubled or dangling
            // space. For example, "Ada" with "  " gives "Ada". Trim only strips the outer ends: "
            // Ada" with "Lee " gives "Ada Lee", and spaces inside a part are kept.
            return string.Join(
                        separator: ' ',
                        values: new[]
                        {
                    FirstName,
                    LastName
                        }.Where(s => !string.IsNullOrWhiteSpace(s))
            ).Trim();
        }
    }

    /// <summary>
    /// Email verified flag.
    /// </summary>
    [JsonPropertyName("ev")]
    [SwaggerSchema(Title = "Email Verified")]
    public bool EmailVerified { get; init; }

    /// <summary>
    /// Profile complete flag.
    /// </summary>
    [JsonPropertyName("pc")]
    [SwaggerSchema(Title = "Profile Complete")]
    public bool ProfileComplete { get; init; }

    /// <summary>
    /// Selravo admin flag.
    /// </summary>
    [JsonPropertyName("adm")]
    [SwaggerSchema(Title = "Is Selravo Admin")]
    public bool IsSelravoAdmin { get; init; }

    /// <summary>
    /// Claim list.
    /// </summary>
    [JsonPropertyName("cl")]
    [SwaggerSchema(Title = "Claims")]
    public List<ClaimDto> Claims { get; init; }

    /// <summary>
    /// Default organization id.
    /// </summary>
    [JsonPropertyName("oid")]
    [SwaggerSchema(Title = "Default Org Id")]
    public string DefaultOrgId { get; init; }

    /// <summary>
    /// API version.
    /// </summary>
    [JsonPropertyName("ver")]
    [SwaggerSchema(Title = "Version")]
    public string Version { get; init; }
}
