/*
 * Request and response records for the control HTTP API: backfill jobs, description resends, and
 * instance creation and enabling. BackfillJobDto.From turns a job state's tick timestamps into UTC
 * strings.
 */
using System;
using System.Text.Json.Nodes;

namespace Selravo.Bridge.Presentation.API.DTOs;

public sealed record BackfillRequest(string SubscriptionName, DateTime From, DateTime? To);
public sealed record ResendDescriptionRequest(string SubscriptionName);
public sealed record BackfillAcceptedResponse(string JobId);

public sealed record BackfillJobDto(
    string JobId, string InstanceId, string SubscriptionName, string Status,
    long RowsEnqueued, string StartedUtc, string? CompletedUtc, long DurationMs, string? Error)
{
    /// <summary>
    /// Ticks are read as UTC and written with "O" (ISO 8601 round-trip); a null CompletedUtcTicks
    /// gives a null CompletedUtc, and Status becomes its enum name.
    /// </summary>
    public static BackfillJobDto From(Backfill.BackfillJobState s) => new(
        s.JobId, s.InstanceId, s.SubscriptionName, s.Status.ToString(), s.RowsEnqueued,
        new DateTime(s.StartedUtcTicks, DateTimeKind.Utc).ToString("O"),
        s.CompletedUtcTicks is { } c ? new DateTime(c, DateTimeKind.Utc).ToString("O") : null,
        s.DurationMs, s.Error);
}

public sealed record CreateInstanceRequest(string Name, string Type, string? Description = null, JsonNode? Settings = null);
public sealed record SetEnabledRequest(bool? Enabled);
