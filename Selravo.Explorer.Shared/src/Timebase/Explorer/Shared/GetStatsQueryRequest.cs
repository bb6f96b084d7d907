using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Bulk-stats request: summary statistics per item over a time range.
/// </summary>
[WireContract]
public record GetStatsQueryRequest(
    [property: JsonPropertyName("s")] DateTime Start,
    [property: JsonPropertyName("e")] DateTime End,
    [property: JsonPropertyName("r")] IList<ItemReference> ItemReferences);
