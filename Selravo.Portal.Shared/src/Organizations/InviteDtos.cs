using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Organizations;

/// <summary>
/// Invite to an organization.
/// </summary>
[SwaggerSchema(Title = "Invite")]
public readonly struct InviteDto
{
   /// <summary>
   /// Short JSON names are the wire contract shared by server and clients.
   /// </summary>
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Id")] public string? Id { get; init; }

   /// <summary>Owning organization's id.</summary>
   [JsonPropertyName("oid")]
   [SwaggerSchema(Title = "Organization Id")] public string? OrganizationId { get; init; }
   /// <summary>
   /// Carried alongside the id so an invite can be shown without a separate organization lookup.
   /// </summary>
   [JsonPropertyName("on")]
   [SwaggerSchema(Title = "Organization Name")] public string? OrganizationName { get; init; }

   /// <summary>Role the invitee receives once the invite is accepted.</summary>
   [JsonPropertyName("r")]
   [SwaggerSchema(Title = "Role")] public string? Role { get; init; }
}

/// <summary>
/// Request body for creating an invite to an organization.
/// </summary>
[SwaggerSchema(Title = "Create Invite")]
public readonly struct CreateInviteDto
{
   /// <summary>
   /// Role is a string here, unlike the integer role codes on user and membership DTOs.
   /// </summary>
   [JsonPropertyName("e")]
   [SwaggerSchema(Title = "Email")] public string? Email { get; init; }
   [JsonPropertyName("r")]
   [SwaggerSchema(Title = "Role")] public string? Role { get; init; }
}
