using MessagePack;
using System.Text.Json.Serialization;

namespace Selravo.Core.Activity;

/// <summary>
/// One recorded lifecycle event; the reason is stored as its <see cref="ActivityReason"/> name.
/// The same lowercase names are used as MessagePack keys and JSON property names.
/// </summary>
[MessagePackObject]
public sealed record ActivityEvent(
    [property: Key("id"), JsonPropertyName("id")] string Id,
    [property: Key("timestampUtc"), JsonPropertyName("timestampUtc")] DateTime TimestampUtc,
    [property: Key("entity"), JsonPropertyName("entity")] EntityRef Entity,
    [property: Key("reason"), JsonPropertyName("reason")] string Reason,
    [property: Key("outcome"), JsonPropertyName("outcome")] string Outcome,
    [property: Key("detail"), JsonPropertyName("detail")] string? Detail = null
);
