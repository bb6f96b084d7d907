/*
 * Names the entity an activity concerns, using the same lowercase keys for MessagePack and
 * System.Text.Json, so both formats share field names.
 */
using MessagePack;
using System.Text.Json.Serialization;

namespace Selravo.Core.Activity;

[MessagePackObject]
public sealed record EntityRef(
    [property: Key("id"), JsonPropertyName("id")] string Id,
    [property: Key("name"), JsonPropertyName("name")] string Name,
    [property: Key("type"), JsonPropertyName("type")] string? Type = null,
    [property: Key("stack"), JsonPropertyName("stack")] string? Stack = null
);
