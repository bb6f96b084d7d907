using System;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Messages;

using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

/// <summary>
/// Rate limiter and buffer status for the message subsystem, both for the dashboard
/// and for diagnostic endpoints.
/// </summary>
[SwaggerSchema(Title = "Message Status")]
public readonly struct MessageStatusDto
{
    /// <summary>
    /// The limiter's configuration and live state, reported beside the buffer it throttles into.
    /// </summary>
    [JsonPropertyName("rateLimiter")]
    public RateLimiterStatusDto RateLimiter { get; init; }

    /// <summary>
    /// Number of messages currently held in the buffer.
    /// </summary>
    [JsonPropertyName("bufferDepth")]
    public int BufferDepth { get; init; }

    /// <summary>
    /// Nullable because it has no value to report when nothing is buffered, as does
    /// OldestMessageTimestamp.
    /// </summary>
    [JsonPropertyName("oldestMessageAgeSeconds")]
    public long? OldestMessageAgeSeconds { get; init; }

    [JsonPropertyName("oldestMessageTimestamp")]
    public DateTime? OldestMessageTimestamp { get; init; }

    /// <summary>
    /// Null when no purge time is given, as with a null RetentionDays.
    /// </summary>
    [JsonPropertyName("nextPurgeTime")]
    public DateTime? NextPurgeTime { get; init; }

    [JsonPropertyName("retentionDays")]
    public int? RetentionDays { get; init; }
}

/// <summary>
/// State of the per-product in-memory rate limiter.
/// </summary>
[SwaggerSchema(Title = "Rate Limiter Status")]
public readonly struct RateLimiterStatusDto
{
    [JsonPropertyName("maxPerWindow")]
    public int MaxPerWindow { get; init; }

    /// <summary>
    /// MaxPerWindow messages are allowed per span of WindowSeconds. For example, 100 per 60 s
    /// averages about 1.7 messages a second.
    /// </summary>
    [JsonPropertyName("windowSeconds")]
    public int WindowSeconds { get; init; }

    /// <summary>
    /// Count of windows currently being tracked.
    /// </summary>
    [JsonPropertyName("activeWindows")]
    public int ActiveWindows { get; init; }
}
