using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

/// <summary>
/// How a trend visual's frames are arranged on screen: one over the other in
/// place (Stacked) or one visible at a time behind tabs (Tabbed).
/// </summary>
[WireContract]
[JsonConverter(typeof(TrendLayoutConverter))]
public enum TrendLayout
{
    /// <summary>
    /// The custom converter fixes the wire names, so member order is not part of the format.
    /// </summary>
    Stacked,
    Tabbed
}
