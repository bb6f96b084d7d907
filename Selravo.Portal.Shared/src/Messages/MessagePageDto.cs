/*
 * Defines the JSON shape of one page of listed messages. MessagePageDto carries a slice of
 * MessageSummaryDto rows plus the paging counters a client needs to ask for the next slice. Each
 * summary identifies a message by its id and time, and by the product, component, instance and
 * version that sent it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Messages;

/// <summary>
/// Paginated message page.
/// </summary>
[SwaggerSchema(Title = "Message Page")]
public readonly struct MessagePageDto
{
    /// <summary>
    /// Because this is a struct, a default-constructed page has Items null rather than an empty
    /// list, so readers must check for null.
    /// </summary>
    [JsonPropertyName("items")]
    public IReadOnlyList<MessageSummaryDto> Items { get; init; }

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
/// One message as listed in a <see cref="MessagePageDto"/>.
/// </summary>
[SwaggerSchema(Title = "Message Summary")]
public readonly struct MessageSummaryDto
{
    [JsonPropertyName("id")]
    public string Id { get; init; }

    [JsonPropertyName("timestamp")]
    public DateTime Timestamp { get; init; }

    [JsonPropertyName("product")]
    public string Product { get; init; }

    [JsonPropertyName("component")]
    public string Component { get; init; }

    [JsonPropertyName("instance")]
    public string Instance { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; }

    [JsonPropertyName("type")]
    public string MessageType { get; init; }
}
