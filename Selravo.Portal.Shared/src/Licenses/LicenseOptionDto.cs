/*
 * Describes a license option: instance and license type, name, description, metrics, a default
 * period, status, validity dates and logs, all exchanged as JSON under short keys. Every member is
 * nullable. Several keys match LicenseDto (it, ml, ed, xd, ll, cd, ud), but license type and
 * status use different keys here, so the two structs cannot share one key map.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;
using Selravo.Portal.Shared.Licenses;
using Selravo.Portal.Shared.Logs;
using Selravo.Portal.Shared.Metrics;

namespace Selravo.Portal.Shared.Licenses;

[SwaggerSchema(Title = "LicenseOption")]
public readonly struct LicenseOptionDto
{
    [JsonPropertyName("id"), SwaggerSchema(Title = "Id")] public string? Id { get; init; }
    [JsonPropertyName("it"), SwaggerSchema(Title = "Instance Type")] public int? InstanceType { get; init; }
    /// <summary>
    /// Keyed lt here, whereas LicenseDto uses t for its license type.
    /// </summary>
    [JsonPropertyName("lt"), SwaggerSchema(Title = "License Type")] public int? LicenseType { get; init; }
    [JsonPropertyName("n"), SwaggerSchema(Title = "Name")]  public string? Name { get; init; }
    [JsonPropertyName("d"), SwaggerSchema(Title = "Description")] public string? Description { get; init; }
    [JsonPropertyName("ml"), SwaggerSchema(Title = "Metrics")] public Dictionary<string, MetricDto>? Metrics { get; init; }
    /// <summary>
    /// A whole number whose unit is not stated in this struct.
    /// </summary>
    [JsonPropertyName("dp"), SwaggerSchema(Title = "Default Period"), Display(Name = "Default Period")] public int? DefaultPeriod { get; init; }
    /// <summary>
    /// Keyed s here, not st as in LicenseDto.
    /// </summary>
    [JsonPropertyName("s"), SwaggerSchema(Title = "Status")] public int? Status { get; init; }
    [JsonPropertyName("ed"), SwaggerSchema(Title = "Effective Date"), Display(Name = "Effective Date")] public DateTime? EffectiveDate { get; init; }
    [JsonPropertyName("xd"), SwaggerSchema(Title = "Expiry Date"), Display(Name = "Expiry Date")] public DateTime? ExpiryDate { get; init; }
    [JsonPropertyName("ll"), SwaggerSchema(Title = "Logs")] public List<LogDto>? Logs { get; init; }
    [JsonPropertyName("cd"), SwaggerSchema(Title = "Created At"), Display(Name = "Created At")] public DateTime? CreatedAt { get; init; }
    [JsonPropertyName("ud"), SwaggerSchema(Title = "Updated At"), Display(Name = "Updated At")] public DateTime? UpdatedAt { get; init; }
}
