using System.Text.Json.Serialization;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Per-item result of a get-stats-query.
/// </summary>
[WireContract]
public record GetStatsQueryResponse([property: JsonPropertyName("is")] ItemReferenceStats[] ItemStats);
