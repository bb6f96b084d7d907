using System.Collections.Generic;

namespace Selravo.Historian.I3X.DTOs;

/// <summary>
/// Values starts as an empty list, so an unset result serializes an empty array.
/// </summary>
public record HistoricalValueResult
{
  /// <summary>Indicates whether the object is a composition</summary>
  public bool IsComposition { get; init; } = false;

  /// <summary>Time-series values. Each object represents a single data point with its timestamp and quality.</summary>
  public List<ValueQualityTimestamp> Values { get; init; } = [];
}
