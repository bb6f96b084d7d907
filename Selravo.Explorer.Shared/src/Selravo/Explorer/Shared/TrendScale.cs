using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// How a numeric frame's Y axis is spaced.
/// </summary>
[WireContract]
[JsonConverter(typeof(TrendScaleConverter))]
public enum TrendScale
{
    /// <summary>
    /// Auto leaves the spacing choice to the renderer; wire names come from TrendScaleConverter.
    /// </summary>
    Auto,
    Linear,
    Log
}
