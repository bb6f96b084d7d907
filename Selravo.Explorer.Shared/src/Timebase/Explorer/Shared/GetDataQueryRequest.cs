using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// Bulk-query request. Asks for data for a set of items over a time window.
/// </summary>
/// <param name="Start">The window start.</param>
/// <param name="End">The window end.</param>
/// <param name="ItemReferences">The item handles to query.</param>
/// <param name="Points">The desired number of points per item.</param>
[WireContract]
public record GetDataQueryRequest(
    [property: JsonPropertyName("s")] DateTime Start,
    [property: JsonPropertyName("e")] DateTime End,
    [property: JsonPropertyName("r")] IList<ItemReference> ItemReferences,
    [property: JsonPropertyName("p")] int Points = 4096);
