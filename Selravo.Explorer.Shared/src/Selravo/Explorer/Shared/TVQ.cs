using System;
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Mnemonics map 1:1 to the short JSON names (t/v/s/mn/mx/a/q).
/// </summary>
[WireContract]
public record TVQ(
    [property: JsonPropertyName("t")] DateTime Timestamp,
    [property: JsonPropertyName("v")] double? Value,
    [property: JsonPropertyName("s")] string? StringValue,
    [property: JsonPropertyName("mn")] double? Minimum,
    [property: JsonPropertyName("mx")] double? Maximum,
    [property: JsonPropertyName("a")] double? Average,
    [property: JsonPropertyName("q")] byte Quality);
