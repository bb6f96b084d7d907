/*
 * Icon choice for an explorer node; JsonStringEnumConverter writes it to JSON as its member name
 * rather than a number.
 */
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NodeIcon
{
    Default,
    Source,
    Folder,
    Dataset,
    Tag,
    Numeric,
    Boolean,
    State,
    Text,
}
