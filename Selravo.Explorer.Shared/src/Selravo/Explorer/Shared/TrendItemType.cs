/*
 * How a trend item is drawn; TrendItemTypeConverter controls its JSON form.
 */
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
[JsonConverter(typeof(TrendItemTypeConverter))]
public enum TrendItemType
{
    Line,
    Area,
    State
}
