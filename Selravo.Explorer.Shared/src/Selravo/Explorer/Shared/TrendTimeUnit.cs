/*
 * Time units for trend spans, declared smallest first so their numeric values rise from Second to
 * Year; TrendTimeUnitConverter sets their JSON form.
 */
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
[JsonConverter(typeof(TrendTimeUnitConverter))]
public enum TrendTimeUnit
{
    Second,
    Minute,
    Hour,
    Day,
    Week,
    Month,
    Year
}
