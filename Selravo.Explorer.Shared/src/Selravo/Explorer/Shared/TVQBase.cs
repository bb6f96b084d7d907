/*
 * One timestamped sample with numeric value, text value and quality, written under the short JSON
 * names t, v, s, q and b.
 */
using System;
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Boundary defaults to false, so a caller that leaves it out gets an ordinary sample.
/// </summary>
public record TVQBase(
    [property: JsonPropertyName("t")] DateTime Timestamp,
    [property: JsonPropertyName("v")] double? Value,
    [property: JsonPropertyName("s")] string? StringValue,
    [property: JsonPropertyName("q")] byte Quality,
    [property: JsonPropertyName("b")] bool Boundary = false);
