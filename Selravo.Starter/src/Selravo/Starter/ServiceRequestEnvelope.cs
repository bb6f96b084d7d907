using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Selravo.Starter;

/// <summary>
/// Body of the service create and update routes: the instance name to set and the config values.
/// </summary>
public sealed record ServiceRequestEnvelope(
    [property: JsonPropertyName("rename")] string? Rename,
    [property: JsonPropertyName("values")] JsonNode? Values);
