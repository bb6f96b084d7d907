/*
 * Wire shape of one log entry for both SignalR and the HTTP endpoint. The MessagePack keys match
 * the JSON names, so clients get the same field names under either protocol.
 */
using MessagePack;
using System.Text.Json.Serialization;

namespace Selravo.Core.Logging.Streaming;

[MessagePackObject]
public sealed record SelravoLogEntry(
    [property: Key("timestampUtc")] [property: JsonPropertyName("timestampUtc")] DateTime TimestampUtc,
    [property: Key("level")] [property: JsonPropertyName("level")] string Level,
    [property: Key("sourceContext")] [property: JsonPropertyName("sourceContext")] string? SourceContext,
    [property: Key("message")] [property: JsonPropertyName("message")] string Message,
    [property: Key("properties")] [property: JsonPropertyName("properties")] IReadOnlyDictionary<string, string>? Properties = null);
