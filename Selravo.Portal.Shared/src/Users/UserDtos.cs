/*
 * Shapes a user for the API: the user record with its custom fields and the organizations it
 * belongs to, each membership held in a small nested struct. All properties are nullable and
 * init-only, so absent keys read as null.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;
using Selravo.Portal.Shared.Fields;

namespace Selravo.Portal.Shared.Users;

[SwaggerSchema(Title = "User")]
public readonly struct UserDto
{
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Id")] public string? Id { get; init; }
   [JsonPropertyName("aid")]
   [SwaggerSchema(Title = "Auth Id")] public string? AuthId { get; init; }
   [JsonPropertyName("n")]
   [SwaggerSchema(Title = "Name")] public string? Name { get; init; }
   [JsonPropertyName("e")]
   [SwaggerSchema(Title = "Email")] public string? Email { get; init; }
   [JsonPropertyName("st")]
   [SwaggerSchema(Title = "Status")] public int? Status { get; init; }
   [JsonPropertyName("cd")]
   [SwaggerSchema(Title = "Created At")]
   [Display(Name = "Created At")] public DateTime? CreatedAt { get; init; }
   [JsonPropertyName("ud")]
   [SwaggerSchema(Title = "Updated At")]
   [Display(Name = "Updated At")] public DateTime? UpdatedAt { get; init; }
   [JsonPropertyName("f")]
   [SwaggerSchema(Title = "Fields")] public List<FieldDto>? Fields { get; init; }
   [JsonPropertyName("orgs")]
   [SwaggerSchema(Title = "Organizations")] public List<UserOrgMembershipDto>? Organizations { get; init; }
   /// <summary>
   /// Nullable, so a missing key reads as null, which is distinct from an explicit false, and
   /// callers must decide how to treat null.
   /// </summary>
   [JsonPropertyName("adm")]
   [SwaggerSchema(Title = "Is Selravo Admin")] public bool? IsSelravoAdmin { get; init; }
}

[SwaggerSchema(Title = "User Organization Membership")]
public readonly struct UserOrgMembershipDto
{
   /// <summary>
   /// Under the key id this struct holds the organization's id, not an id of the membership itself.
   /// </summary>
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Organization Id")] public string? OrganizationId { get; init; }
   [JsonPropertyName("n")]
   [SwaggerSchema(Title = "Organization Name")] public string? OrganizationName { get; init; }
   /// <summary>
   /// Role and Status are integers here, as in OrganizationUserDto, while UserOrganizationDto uses
   /// strings for both.
   /// </summary>
   [JsonPropertyName("r")]
   [SwaggerSchema(Title = "Role")] public int? Role { get; init; }
   [JsonPropertyName("st")]
   [SwaggerSchema(Title = "Membership Status")] public int? Status { get; init; }
}
