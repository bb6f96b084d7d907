using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Logs;

using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

/// <summary>
/// Audit log entry used for license/session/user activity tracking.
/// </summary>
[SwaggerSchema(Title = "Audit Log Summary")]
public readonly struct AuditLogSummaryDto
{
    /// <summary>
    /// As a readonly struct every string field defaults to null, not empty, when left unset or
    /// absent in JSON. Check before use.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; }

    [JsonPropertyName("actor")]
    public string Actor { get; init; }

    [JsonPropertyName("action")]
    public string Action { get; init; }

    [JsonPropertyName("targetType")]
    public string TargetType { get; init; }

    /// <summary>
    /// Read alongside TargetType: the same id text can name different kinds of entity.
    /// </summary>
    [JsonPropertyName("targetEntityId")]
    public string TargetEntityId { get; init; }

    /// <summary>
    /// OrgId, InstanceId and LicenseId scope the entry for filtering. Not every one applies to
    /// every Action.
    /// </summary>
    [JsonPropertyName("orgId")]
    public string OrgId { get; init; }

    [JsonPropertyName("instanceId")]
    public string InstanceId { get; init; }

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; init; }
}


/// <summary>
/// Paginated audit log page.
/// </summary>
[SwaggerSchema(Title = "Audit Log Page")]
public readonly struct AuditLogPageDto
{
    /// <summary>
    /// Paged the same way as MessagePageDto: Total counts all matches, and Items holds up to
    /// PageSize of them.
    /// </summary>
    [JsonPropertyName("items")]
    public IReadOnlyList<AuditLogSummaryDto> Items { get; init; }

    [JsonPropertyName("page")]
    public int Page { get; init; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; init; }

    [JsonPropertyName("total")]
    public int Total { get; init; }

    [JsonPropertyName("hasMore")]
    public bool HasMore { get; init; }
}

/// <summary>
/// A single log entry
/// </summary>
[SwaggerSchema(Title = "Log")]
public readonly struct LogDto
{
    /// <summary>User ID of the person who performed the <see cref="Action"/></summary>
    [JsonPropertyName("uid")]
    [SwaggerSchema(Title = "User Id")]
    public string UserId { get; init; }

    /// <summary>Describes the type of <see cref="Action"/> that occurred</summary>
    [JsonPropertyName("a")]
    [SwaggerSchema(Title = "Action")]
    public string Action { get; init; }

    /// <summary>
    /// Identifies the root context of the <see cref="Metadata"/> and the <see cref="ContextId"/>
    /// </summary>
    [JsonPropertyName("c")]
    [SwaggerSchema(Title = "Context")]
    public int? Context { get; init; }

    /// <summary>Identifies the specific record of the <see cref="Context"/> or null if global</summary>
    [JsonPropertyName("cid")]
    [SwaggerSchema(Title = "Context Id")]
    public string ContextId { get; init; }

    /// <summary>
    /// The JSON name is "dt". The property shares its name with System.DateTime, so inside this
    /// struct the bare name DateTime refers to this property, not the type. Null means no time was
    /// recorded.
    /// </summary>
    [JsonPropertyName("dt")]
    [SwaggerSchema(Title = "Date Time")]
    [Display(Name = "Date Time")]
    public DateTime? DateTime { get; init; }

    /// <summary>Optional metadata of the log</summary>
    [JsonPropertyName("m")]
    [SwaggerSchema(Title = "Metadata")]
    public Dictionary<string, string> Metadata { get; init; }

    /// <summary>Security flags of the log</summary>
    [JsonPropertyName("v")]
    [SwaggerSchema(Title = "Visibility")]
    public int? Visibility { get; init; }
}
