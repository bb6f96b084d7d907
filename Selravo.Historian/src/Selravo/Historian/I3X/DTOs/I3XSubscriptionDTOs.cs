/*
 * Request and response records for subscriptions and their sync data, all with init-only
 * properties. String and list members default to empty values, so an omitted field yields an empty
 * value rather than null, while nullable members mark data that may be absent.
 */
namespace Selravo.Historian.I3X.DTOs;

// ─── Subscription Requests ──────────────────────────────

public record ListSubscriptionsRequest
{
    public string ClientId { get; init; } = "";
    public List<string> SubscriptionIds { get; init; } = new();
}

public record RegisterMonitoredItemsRequest
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
    public List<string> ElementIds { get; init; } = new();
    /// <summary>
    /// Depth defaults to 1 when the request omits it, matching the default in
    /// MonitoredObjectDescriptor.
    /// </summary>
    public int MaxDepth { get; init; } = 1;
}

public record StreamRequest
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
}

public record SyncRequest
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
    /// <summary>
    /// Optional: the last sequence number the client received.
    /// </summary>
    public long? LastSequenceNumber { get; init; }
}

public record DeleteSubscriptionsRequest
{
    public string ClientId { get; init; } = "";
    public List<string> SubscriptionIds { get; init; } = new();
}

// ─── Subscription Responses ─────────────────────────────

public record CreateSubscriptionResponse
{
    public string ClientId { get; init; } = "";
    public string SubscriptionId { get; init; } = "";
    public string? DisplayName { get; init; }
}

public record SubscriptionDetail
{
    public string SubscriptionId { get; init; } = "";
    public string? DisplayName { get; init; }
    public List<MonitoredObjectDescriptor> MonitoredObjects { get; init; } = new();
}

public record MonitoredObjectDescriptor
{
    public string ElementId { get; init; } = "";
    public int MaxDepth { get; init; } = 1;
}

// ─── Sync/Stream Response Types ─────────────────────────

/// <summary>
/// A single entry in a sync response.
/// </summary>
public record SyncUpdateEntry
{
    public string ElementId { get; init; } = "";
    /// <summary>
    /// Condition Never makes System.Text.Json always write Value, even when it is null and the
    /// serializer options would otherwise drop null properties; being typed object, it is written
    /// using its runtime type.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.Never)]
    public object? Value { get; init; }
    /// <summary>
    /// Quality is "Good" unless set otherwise.
    /// </summary>
    public string Quality { get; init; } = "Good";
    public string Timestamp { get; init; } = "";
    /// <summary>
    /// Stays null when not set; it has no override like Value, so it may be omitted from output.
    /// </summary>
    public Dictionary<string, ValueQualityTimestamp>? Components { get; init; }
}
