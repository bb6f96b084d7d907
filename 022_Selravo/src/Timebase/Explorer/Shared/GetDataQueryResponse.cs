using System.Text.Json.Serialization;

using Timebase.Core.UI.Contracts;

namespace Timebase.Explorer.Shared;

/// <summary>
/// Per-item result of a get-data-query.
/// </summary>
[WireContract]
public record GetDataQueryResponse([property: JsonPropertyName("iv")] ItemReferenceTVQList[] ItemValues);
