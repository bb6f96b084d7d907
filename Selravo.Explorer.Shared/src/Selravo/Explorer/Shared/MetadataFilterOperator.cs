using System.Text.Json.Serialization;

namespace Selravo.Explorer.Shared;

/// <summary>
/// How a metadata filter's value is compared against an item's metadata.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MetadataFilterOperator
{
    /// <summary>
    /// Serialized by name; renaming a member changes the stored filter value.
    /// </summary>
    Equals,
    Contains,
    StartsWith,
}
