/*
 * Lists one license that uses a license option, with instance label, display state and
 * organization details for display. Id and InstanceId are the only non-nullable members.
 */
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Licenses;

[SwaggerSchema(Title = "LicenseOptionUsage")]
public readonly struct LicenseOptionUsageDto
{
    [JsonPropertyName("id"),  SwaggerSchema(Title = "License Id")]   public string Id { get; init; }
    [JsonPropertyName("iid"), SwaggerSchema(Title = "Instance Id")]  public string InstanceId { get; init; }
    [JsonPropertyName("il"),  SwaggerSchema(Title = "Instance Label")] public string? InstanceLabel { get; init; }
    [JsonPropertyName("ds"),  SwaggerSchema(Title = "Display State")]  public string? DisplayState { get; init; }
    /// <summary>
    /// Key oid holds the organization id here, whereas in LicenseDto oid holds the options id and
    /// orgid the organization id.
    /// </summary>
    [JsonPropertyName("oid"), SwaggerSchema(Title = "Organization Id")]   public string? OrganizationId { get; init; }
    [JsonPropertyName("on"),  SwaggerSchema(Title = "Organization Name")] public string? OrganizationName { get; init; }
}
