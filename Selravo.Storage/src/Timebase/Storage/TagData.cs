/*
 * Tracks a tag's latest value and, for each hour, the last value seen before that hour began,
 * persisted with MessagePack under integer keys.
 */
using Selravo.Storage.Domain;
using MessagePack;
using System;
using System.Collections.Generic;

namespace Selravo.Storage
{
  [MessagePackObject]
  public class TagData
  {
    [Key(0)]
    public BaseTVQ _last { get; set; }
    [Key(1)]
    public SortedDictionary<DateTime, BaseTVQ> _boundaries { get; set; }

    internal BaseTVQ Last
    {
      get
      {
        return _last;
      }
      set
      {
        // Works at hour granularity: if Last is at 10:45 and a value at 11:05 arrives, the 10:45
        // value is stored under 11:00, while same-hour values just replace _last.
        var baseTVQ = value.Timestamp.Date.AddHours(value.Timestamp.Hour);
        if (baseTVQ > Last.Timestamp.Date.AddHours(Last.Timestamp.Hour))
        {
          _boundaries ??= [];
          _boundaries[baseTVQ] = Last;
        }
        _last = value;
      }
    }

    internal BoundaryTVQ GetBoundary(DateTime timestampUtc)
    {
      _boundaries ??= [];
      BoundaryTVQ boundaryTVQ = null;
      // Keys ascend, so the result is the latest boundary at or before timestampUtc, or null if
      // there is none.
      foreach (var boundary in _boundaries.Keys)
      {
        if (boundary > timestampUtc)
          break;
        var value = _boundaries[boundary];
        boundaryTVQ = new BoundaryTVQ(boundary, value);
      }

      return boundaryTVQ;
    }
  }
}
