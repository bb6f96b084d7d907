using System.Text.Json.Serialization;

using Timebase.Core.UI.Contracts;

namespace Timebase.Explorer.Shared;

/// <summary>
/// Per-item result of a get-stats-query.
/// </summary>
[WireContract]
public record GetStatsQueryResponse([property: JsonPropertyName("is")] ItemReferenceStats[] ItemStats);
