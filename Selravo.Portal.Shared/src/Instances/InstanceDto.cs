using Swashbuckle.AspNetCore.Annotations;
using Selravo.Portal.Shared.Fields;
using Selravo.Portal.Shared.Logs;
using Selravo.Portal.Shared.Notes;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Instances;

/// <summary>
/// Instance resource.
/// </summary>
[SwaggerSchema(Title = "Instance")]
public readonly struct InstanceDto
{
    /// <summary>
    /// Primary identifier.
    /// </summary>
    [JsonPropertyName("id")]
    [SwaggerSchema(Title = "Id")]
    public string Id { get; init; }

    /// <summary>
    /// Public instance id.
    /// </summary>
    [JsonPropertyName("iid")]
    [SwaggerSchema(Title = "Instance Id")]
    public string InstanceId { get; init; }

    /// <summary>
    /// Organization identifier.
    /// </summary>
    [JsonPropertyName("oid")]
    [SwaggerSchema(Title = "Organization Id")]
    public string OrganizationId { get; init; }

    /// <summary>
    /// Human label.
    /// </summary>
    [JsonPropertyName("l")]
    [SwaggerSchema(Title = "Label")]
    public string Label { get; init; }

    /// <summary>
    /// Numeric instance type.
    /// </summary>
    [JsonPropertyName("t")]
    [SwaggerSchema(Title = "Instance Type")]
    public int? InstanceType { get; init; }

    /// <summary>
    /// Numeric status.
    /// </summary>
    [JsonPropertyName("st")]
    [SwaggerSchema(Title = "Status")]
    public int? Status { get; init; }

    /// <summary>
    /// Custom fields.
    /// </summary>
    [JsonPropertyName("fl")]
    [SwaggerSchema(Title = "Fields")]
    public List<FieldDto> Fields { get; init; }

    /// <summary>
    /// Log entries.
    /// </summary>
    [JsonPropertyName("ll")]
    [SwaggerSchema(Title = "Logs")]
    public List<LogDto> Logs { get; init; }

    /// <summary>
    /// Attached notes.
    /// </summary>
    [JsonPropertyName("nl")]
    [SwaggerSchema(Title = "Notes")]
    public List<NoteDto> Notes { get; init; }

    /// <summary>
    /// Creation timestamp.
    /// </summary>
    [JsonPropertyName("cd")]
    [SwaggerSchema(Title = "Created At")]
    [Display(Name = "Created At")]
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// Update timestamp.
    /// </summary>
    [JsonPropertyName("ud")]
    [SwaggerSchema(Title = "Updated At")]
    [Display(Name = "Updated At")]
    public DateTime? UpdatedAt { get; init; }

    /// <summary>
    /// Organization name.
    /// </summary>
    [JsonPropertyName("on")]
    [SwaggerSchema(Title = "Organization Name")]
    public string OrganizationName { get; init; }

    /// <summary>
    /// Last heartbeat time.
    /// </summary>
    [JsonPropertyName("hb")]
    [SwaggerSchema(Title = "Heartbeat")]
    public DateTime? Heartbeat { get; init; }

    /// <summary>
    /// Health state label.
    /// </summary>
    [JsonPropertyName("hl")]
    [SwaggerSchema(Title = "Health")]
    public string Health { get; init; }

    /// <summary>
    /// Software version.
    /// </summary>
    [JsonPropertyName("ver")]
    [SwaggerSchema(Title = "Version")]
    public string Version { get; init; }

    /// <summary>
    /// Reported metrics dictionary.
    /// </summary>
    [JsonPropertyName("m")]
    [SwaggerSchema(Title = "Reported Metrics")]
    public Dictionary<string, object> Metrics { get; init; }

    /// <summary>
    /// Size.
    /// </summary>
    [JsonPropertyName("sz")]
    [SwaggerSchema(Title = "Size")]
    public double? Size { get; init; }

    /// <summary>
    /// Instance age.
    /// </summary>
    [JsonPropertyName("age")]
    [SwaggerSchema(Title = "Age")]
    public DateTime? Age { get; init; }

    /// <summary>
    /// Tag count.
    /// </summary>
    [JsonPropertyName("tc")]
    [SwaggerSchema(Title = "Tag Count")]
    public int? TagCount { get; init; }

    /// <summary>
    /// Measurement count.
    /// </summary>
    [JsonPropertyName("meas")]
    [SwaggerSchema(Title = "Measures")]
    public int? Measures { get; init; }

    /// <summary>
    /// Event count.
    /// </summary>
    [JsonPropertyName("ev")]
    [SwaggerSchema(Title = "Events")]
    public int? Events { get; init; }

    /// <summary>
    /// Chart count.
    /// </summary>
    [JsonPropertyName("ch")]
    [SwaggerSchema(Title = "Charts")]
    public int? Charts { get; init; }

    /// <summary>
    /// Dashboard count.
    /// </summary>
    [JsonPropertyName("db")]
    [SwaggerSchema(Title = "Dashboards")]
    public int? Dashboards { get; init; }

    /// <summary>
    /// Message count.
    /// </summary>
    [JsonPropertyName("msg")]
    [SwaggerSchema(Title = "Messages")]
    public int? Messages { get; init; }

    /// <summary>
    /// License validity status.
    /// </summary>
    [JsonPropertyName("lv")]
    [SwaggerSchema(Title = "License Validity")]
    public string LicenseValidity { get; init; }

    /// <summary>
    /// License expiration.
    /// </summary>
    [JsonPropertyName("lx")]
    [SwaggerSchema(Title = "License Expiry")]
    public DateTime? LicenseExpiry { get; init; }

    /// <summary>
    /// License grace end.
    /// </summary>
    [JsonPropertyName("lge")]
    [SwaggerSchema(Title = "License Grace Ends")]
    public DateTime? LicenseGraceEnds { get; init; }

    /// <summary>
    /// License count.
    /// </summary>
    [JsonPropertyName("lc")]
    [SwaggerSchema(Title = "License Count")]
    public int? LicenseCount { get; init; }

    /// <summary>
    /// Entitlement consumption by resource.
    /// </summary>
    [JsonPropertyName("cons")]
    [SwaggerSchema(Title = "Entitlement Consumption")]
    public Dictionary<string, InstanceEntitlementDto> Consumption { get; init; }
}
