/*
 * Shapes organization data for the API: a full organization record that nests its fields, members,
 * logs and notes; a topology of instances and their relationships; a member row; and a per-user
 * organization summary with counts. Every type is an immutable struct of init-only properties, so
 * a payload is built once with an object initializer. The JSON keys, not the C# names, form the
 * wire contract, so renaming a property leaves the wire format unchanged but changing a key breaks
 * clients.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;
using Selravo.Portal.Shared.Fields;
using Selravo.Portal.Shared.Instances;
using Selravo.Portal.Shared.Logs;
using Selravo.Portal.Shared.Notes;

namespace Selravo.Portal.Shared.Organizations;

[SwaggerSchema(Title = "Organization")]
public readonly struct OrganizationDto
{
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Id")] public string? Id { get; init; }
   [JsonPropertyName("n")]
   [SwaggerSchema(Title = "Name")] public string? Name { get; init; }
   /// <summary>
   /// Type and Status are raw integers with no range check in this struct.
   /// </summary>
   [JsonPropertyName("t")]
   [SwaggerSchema(Title = "Type")] public int? Type { get; init; }
   [JsonPropertyName("st")]
   [SwaggerSchema(Title = "Status")] public int? Status { get; init; }
   /// <summary>
   /// Each nested list is nullable, so an absent key deserializes to null rather than an empty
   /// list, and readers must check before iterating.
   /// </summary>
   [JsonPropertyName("fl")]
   [SwaggerSchema(Title = "Fields")] public List<FieldDto>? Fields { get; init; }
   [JsonPropertyName("ul")]
   [SwaggerSchema(Title = "Users")] public List<OrganizationUserDto>? Users { get; init; }
   [JsonPropertyName("ll")]
   [SwaggerSchema(Title = "Logs")] public List<LogDto>? Logs { get; init; }
   [JsonPropertyName("nl")]
   [SwaggerSchema(Title = "Notes")] public List<NoteDto>? Notes { get; init; }
   [JsonPropertyName("cd")]
   [SwaggerSchema(Title = "Created At")]
   [Display(Name = "Created At")] public DateTime? CreatedAt { get; init; }
   [JsonPropertyName("ud")]
   [SwaggerSchema(Title = "Updated At")]
   [Display(Name = "Updated At")] public DateTime? UpdatedAt { get; init; }
}

[SwaggerSchema(Title = "OrganizationTopology")]
public readonly struct OrganizationTopologyDto
{
   /// <summary>
   /// Unlike the short keys used elsewhere in these DTOs, this struct serializes under the full
   /// words instances and relationships.
   /// </summary>
   [JsonPropertyName("instances")]
   [SwaggerSchema(Title = "Instances")] public List<InstanceDto>? Instances { get; init; }
   [JsonPropertyName("relationships")]
   [SwaggerSchema(Title = "Relationships")] public List<InstanceRelationshipDto>? Relationships { get; init; }
}

[SwaggerSchema(Title = "Organization User")]
public readonly struct OrganizationUserDto
{
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Id")] public string? Id { get; init; }
   [JsonPropertyName("e")]
   [SwaggerSchema(Title = "User Email")] public string? UserEmail { get; init; }
   [JsonPropertyName("n")]
   [SwaggerSchema(Title = "Name")] public string? Name { get; init; }
   /// <summary>
   /// Role and Status are integers here, while UserOrganizationDto carries its Role and Status as
   /// strings, so mapping between the two needs a conversion.
   /// </summary>
   [JsonPropertyName("r")]
   [SwaggerSchema(Title = "Role")] public int? Role { get; init; }
   [JsonPropertyName("st")]
   [SwaggerSchema(Title = "Status")] public int? Status { get; init; }
   [JsonPropertyName("cd")]
   [SwaggerSchema(Title = "Created At")]
   [Display(Name = "Created At")] public DateTime? CreatedAt { get; init; }
   [JsonPropertyName("ud")]
   [SwaggerSchema(Title = "Updated At")]
   [Display(Name = "Updated At")] public DateTime? UpdatedAt { get; init; }
}

[SwaggerSchema(Title = "User Organization")]
public readonly struct UserOrganizationDto
{
   [JsonPropertyName("id")]
   [SwaggerSchema(Title = "Id")] public string? Id { get; init; }
   [JsonPropertyName("n")]
   [SwaggerSchema(Title = "Name")] public string? Name { get; init; }
   [JsonPropertyName("t")]
   [SwaggerSchema(Title = "Type")] public string? Type { get; init; }
   [JsonPropertyName("r")]
   [SwaggerSchema(Title = "Role")] public string? Role { get; init; }
   [JsonPropertyName("st")]
   [SwaggerSchema(Title = "Status")] public string? Status { get; init; }
   /// <summary>
   /// The four counts are non-nullable, so a payload missing one of these keys reads as 0, the same
   /// as a real zero.
   /// </summary>
   [JsonPropertyName("ic")]
   [SwaggerSchema(Title = "Instance Count")] public int InstanceCount { get; init; }
   [JsonPropertyName("lc")]
   [SwaggerSchema(Title = "License Count")] public int LicenseCount { get; init; }
   [JsonPropertyName("dlc")]
   [SwaggerSchema(Title = "Draft License Count")] public int DraftLicenseCount { get; init; }
   [JsonPropertyName("mc")]
   [SwaggerSchema(Title = "Member Count")] public int MemberCount { get; init; }
   /// <summary>
   /// Exposed as a read-only list, so consumers cannot add or remove ids through this property.
   /// </summary>
   [JsonPropertyName("pl")]
   [SwaggerSchema(Title = "Linked Pulse Instance Ids")] public IReadOnlyList<string>? PulseInstanceIds { get; init; }
   [JsonPropertyName("cd")]
   [SwaggerSchema(Title = "Created At")] public DateTime? CreatedAt { get; init; }
}
