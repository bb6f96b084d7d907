/*
 * Positional records model trend band items, time spans, periods, frames and a context, with
 * TrendSpan nested in TrendPeriod and TrendPeriod in frames and contexts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
public record TrendContextItemDisplay(string? Color, double? Thickness, string? StrokeStyle, double? Opacity);

/// <summary>
/// Display stays an untyped JsonElement, so this record does not fix or check its shape.
/// </summary>
[WireContract]
public record TrendBandItem(
    ItemReference Reference,
    string Name,
    string? Uom,
    int Index,
    bool Enabled,
    string? FrameId,
    TrendItemType Type,
    JsonElement Display);

[WireContract]
public record TrendSpan(double Value, TrendTimeUnit Unit);

/// <summary>
/// Start is nullable, while Duration and Offset are declared non-nullable.
/// </summary>
[WireContract]
public record TrendPeriod(
    TrendMode Mode,
    DateTime? Start,
    TrendSpan Duration,
    TrendSpan Offset);

[WireContract]
public record TrendFrame(
    int Index,
    string? Name,
    TrendPeriod Period);

[WireContract]
public record TrendContext(
    TrendPeriod Period,
    IReadOnlyDictionary<string, TrendContextItem> Items);
