using System;
using System.Collections.Generic;

namespace Selravo.Storage
{
  /// <summary>
  /// Formats a raw tag value into a display string using the tag's <see cref="TagInfo.UOM"/>
  /// dictionary and/or <see cref="TagInfo.Format"/> string.
  ///
  /// <list type="bullet">
  /// <item>Boolean state tags (<c>{0: "Off", 1: "On"}</c>): raw value is normalised to 0/1 and matched.</item>
  /// <item>Coded state tags (<c>{0: "Stopped", 1: "Running", …}</c>): raw value is cast to short and matched.</item>
  /// <item>Formatted numeric tags: the .NET format string is applied to the raw double.</item>
  /// <item>Unformatted tags: <c>ToString()</c> is returned as-is.</item>
  /// </list>
  /// </summary>
  public static class TagValueFormatter
  {
    /// <summary>
    /// A null value gives null. A dictionary with exactly keys 0 and 1 treats any nonzero value as
    /// 1, so 0.5 shows uom[1].
    /// </summary>
    public static string Format(TagInfo tagInfo, double? value)
    {
      if (!value.HasValue) return null;

      var uom = tagInfo.UOM ?? new Dictionary<short, string>();

      if (uom.Count == 2 && uom.ContainsKey(0) && uom.ContainsKey(1))
      {
        try
        {
          return value.Value != 0 ? uom[1] : uom[0];
        }
        catch { }
      }
      if (uom.Count > 1)
      {
        try
        {
          // Convert.ToInt16 rounds half to even (2.5 gives 2, 3.5 gives 4). Out-of-range values
          // throw and fall through to the format string.
          var key = Convert.ToInt16(value.Value);
          if (uom.TryGetValue(key, out var str)) return str;
        }
        catch { }
      }

      var format = tagInfo.Format;
      if (!string.IsNullOrEmpty(format))
      {
        try
        {
          return value.Value.ToString(format);
        }
        catch { }
      }

      return value.Value.ToString();
    }
  }
}
