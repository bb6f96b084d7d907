using System.Text.Json.Serialization;

namespace Selravo.Explorer.Source.Historian;

/// <summary>
/// Structured form of an <c>ItemReference.Binding</c> for a Historian element.
/// </summary>
public sealed record HistorianBinding(
    [property: JsonPropertyName("dataset")] string Dataset,
    [property: JsonPropertyName("item")] string Item);
