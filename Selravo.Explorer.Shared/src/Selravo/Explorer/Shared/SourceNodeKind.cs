/*
 * Kind of node in a source tree, serialized by name rather than as a number.
 */
using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SourceNodeKind
{
    Source,
    Folder,
    Item,
}
