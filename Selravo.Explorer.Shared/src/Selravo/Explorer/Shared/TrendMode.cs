/*
 * Absolute or relative trend mode; TrendModeConverter controls how it is written to JSON.
 */
using System.Text.Json.Serialization;
using Selravo.Core.UI.Contracts;

namespace Selravo.Explorer.Shared;

[WireContract]
[JsonConverter(typeof(TrendModeConverter))]
public enum TrendMode
{
    Absolute,
    Relative
}
