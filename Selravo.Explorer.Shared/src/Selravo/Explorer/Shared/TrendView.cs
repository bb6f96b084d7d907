using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// What's visible per trend frame: the chart, or its raw TVQs as a table.
/// </summary>
[WireContract]
[JsonConverter(typeof(TrendViewConverter))]
public enum TrendView
{
    /// <summary>
    /// Applies to every frame of the visual, since it sits on the visual-wide display settings.
    /// </summary>
    Chart,
    Table
}
