/*
 * Describes one license for JSON exchange, using short keys, Swagger titles and Display names.
 * InstanceId is the only non-nullable member, yet a default struct value still leaves it null, so
 * consumers should not assume it is set. Alongside the license's own type, status, dates, metrics
 * and logs, it carries instance and organization labels and an options name for display.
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

[SwaggerSchema(Title = "License")]
public readonly struct LicenseDto
{
    /// <summary>
    /// Nullable, so a license can be serialized before it has an id.
    /// </summary>
    [JsonPropertyName("id"), SwaggerSchema(Title = "Id")] public string? Id { get; init; }
    [JsonPropertyName("iid"), SwaggerSchema(Title = "Instance Id")] public string InstanceId { get; init; }
    /// <summary>
    /// Key oid here means options id, while LicenseOptionUsageDto uses oid for the organization id.
    /// </summary>
    [JsonPropertyName("oid"), SwaggerSchema(Title = "Options Id")] public string? OptionsId { get; init; }
    /// <summary>
    /// Plain integers on the wire, with no enum constraining their values in this struct.
    /// </summary>
    [JsonPropertyName("t"), SwaggerSchema(Title = "License Type")] public int? LicenseType { get; init; }
    [JsonPropertyName("st"), SwaggerSchema(Title = "Status")] public int? Status { get; init; }
    /// <summary>
    /// Text form of state, separate from the numeric Status code.
    /// </summary>
    [JsonPropertyName("ds"), SwaggerSchema(Title = "Display State")] public string? DisplayState { get; init; }
    [JsonPropertyName("ed"), SwaggerSchema(Title = "Effective Date"), Display(Name = "Effective Date")] public DateTime? EffectiveDate { get; init; }
    [JsonPropertyName("xd"), SwaggerSchema(Title = "Expiry Date"), Display(Name = "Expiry Date")] public DateTime? ExpiryDate { get; init; }
    [JsonPropertyName("mx"), SwaggerSchema(Title = "Maintenance Expiry"), Display(Name = "Maintenance Expiry")] public DateTime? MaintenanceExpiry { get; init; }
    /// <summary>
    /// Links this license to an earlier one, and PredecessorRedacted is a separate nullable flag
    /// serialized as prr.
    /// </summary>
    [JsonPropertyName("pid"), SwaggerSchema(Title = "Predecessor License Id")] public string? PredecessorLicenseId { get; init; }
    [JsonPropertyName("prr"), SwaggerSchema(Title = "Predecessor Redacted")] public bool? PredecessorRedacted { get; init; }
    /// <summary>
    /// Keyed by string, with each value a MetricDto, and the whole map is omitted or null when
    /// absent.
    /// </summary>
    [JsonPropertyName("ml"), SwaggerSchema(Title = "Metrics")] public Dictionary<string, MetricDto>? Metrics { get; init; }
    [JsonPropertyName("gp"), SwaggerSchema(Title = "Grace Period"), Display(Name = "Grace Period")] public int? GracePeriod { get; init; }
    [JsonPropertyName("ll"), SwaggerSchema(Title = "Logs")] public List<LogDto>? Logs { get; init; }
    [JsonPropertyName("cd"), SwaggerSchema(Title = "Created At"), Display(Name = "Created At")] public DateTime? CreatedAt { get; init; }
    [JsonPropertyName("ud"), SwaggerSchema(Title = "Updated At"), Display(Name = "Updated At")] public DateTime? UpdatedAt { get; init; }
    [JsonPropertyName("il"), SwaggerSchema(Title = "Instance Label")] public string? InstanceLabel { get; init; }
    [JsonPropertyName("iuid"), SwaggerSchema(Title = "Instance Uid")] public string? InstanceUid { get; init; }
    [JsonPropertyName("it"), SwaggerSchema(Title = "Instance Type")] public int? InstanceType { get; init; }
    /// <summary>
    /// Organization id uses the key orgid because oid is already taken by OptionsId in this struct.
    /// </summary>
    [JsonPropertyName("orgid"), SwaggerSchema(Title = "Organization Id")] public string? OrganizationId { get; init; }
    [JsonPropertyName("on"), SwaggerSchema(Title = "Organization Name")] public string? OrganizationName { get; init; }
    /// <summary>
    /// Serialized as tn with the Swagger title Template Name, while the C# property is called
    /// OptionsName, so clients only ever see tn.
    /// </summary>
    [JsonPropertyName("tn"), SwaggerSchema(Title = "Template Name")] public string? OptionsName { get; init; }
}
