using System.Text.Json.Serialization;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Per-item result of a get-data-query.
/// </summary>
[WireContract]
public record GetDataQueryResponse([property: JsonPropertyName("iv")] ItemReferenceTVQList[] ItemValues);
