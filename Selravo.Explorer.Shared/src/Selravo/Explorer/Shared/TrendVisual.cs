using System.Collections.Generic;
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// A trend visual — a collection of frames and bands, together with the
/// visual-wide context and display configuration.
/// </summary>
[WireContract]
public record TrendVisual(
    string Name,
    string FolderId,
    IReadOnlyDictionary<string, TrendFrame> Frames,
    IReadOnlyDictionary<string, TrendBand> Bands,
    TrendContext Context,
    TrendVisualDisplay Display
) : IVisual
{
    /// <summary>
    /// JsonIgnore keeps the discriminator out of the payload; it is a constant derived from the
    /// type, so it never round-trips.
    /// </summary>
    [JsonIgnore]
    public string VisualType => "Trends";
}
