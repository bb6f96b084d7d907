/*
 * Describes a trend band: a named, indexed set of items keyed by string, shown with a chart
 * height, an axis and a collapsed flag.
 */
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;


[WireContract]
public record TrendBand(
    string Name,
    int Index,
    IReadOnlyDictionary<string, TrendBandItem> Items,
    TrendBandDisplay Display);

[WireContract]
public record TrendBandDisplay(
    double? ChartHeight,
    TrendAxis Axis,
    bool? Collapsed = null);

/// <summary>
/// Min and Max are nullable, so either axis bound can be left unset.
/// </summary>
[WireContract]
public record TrendAxis(
    TrendScale Scale,
    double? Min,
    double? Max,
    bool Zero,
    bool Grid);
