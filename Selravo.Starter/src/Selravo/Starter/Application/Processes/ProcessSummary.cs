using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Starter.Application.Processes;

/// <summary>
/// The wire view of one supervised service, as listed in the stack tree.
/// </summary>
[WireContract]
public sealed record ProcessSummary(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("stackId")] string? StackId,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("stackName")] string StackName,
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("route")] string? Route,
    [property: JsonPropertyName("startTime")] DateTimeOffset? StartTime);
