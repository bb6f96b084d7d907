/*
 * Records for an element's current value, quality and timestamp, or its per-component values, plus
 * a request listing element ids.
 */
using System.Text.Json.Serialization;

namespace Selravo.Historian.I3X.DTOs;

public record CurrentValueResult
{
    public bool IsComposition { get; init; }

    /// <summary>
    /// Keeps a null Value in the JSON output even if the serializer is set to ignore nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public object? Value { get; init; }

    public string Quality { get; init; } = "Good";

    public string Timestamp { get; init; } = "";

    public Dictionary<string, ValueQualityTimestamp>? Components { get; init; }
}

public record ElementIdRequest
{
    public List<string> ElementIds { get; init; } = new();
}
