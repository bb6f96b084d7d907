using System.Text.Json.Serialization;

namespace Selravo.Historian.App;

/// <summary>
/// Discriminates instance tags from system tags in the tag catalog.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TagCatalogTagType
{
    /// <summary>Tag written by an instance.</summary>
    Instance = 0,
    /// <summary>Tag maintained by the system.</summary>
    System = 1,
}
