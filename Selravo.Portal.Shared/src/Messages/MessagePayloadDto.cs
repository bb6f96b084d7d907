/*
 * Describes one telemetry message as JSON: the envelope fields (time, product, component,
 * instance, version) sit beside the message text, free-form properties and location. Every field
 * is nullable, so any part missing from the input is left null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Messages;

using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Product telemetry message payload, with the product's envelope and inner
/// message flattened into one object.
/// </summary>
public readonly struct MessagePayloadDto
{
    [JsonPropertyName("timestamp")]
    public DateTime? Timestamp { get; init; }

    [JsonPropertyName("product")]
    public string? Product { get; init; }

    [JsonPropertyName("component")]
    public string? Component { get; init; }

    [JsonPropertyName("instance")]
    public string? Instance { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// The values are typed object, so System.Text.Json deserializes each one as a JsonElement, not
    /// as a CLR primitive.
    /// </summary>
    [JsonPropertyName("properties")]
    public Dictionary<string, object?>? Properties { get; init; }

    [JsonPropertyName("location")]
    public Location? Location { get; init; }
}
