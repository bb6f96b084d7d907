using System.Text.Json.Serialization;

namespace Selravo.Historian.App;

/// <summary>
/// Lifecycle state of a tag.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TagState
{
    /// <summary>Tag is active.</summary>
    Active = 0,
    /// <summary>Tag has been deleted.</summary>
    Deleted = 1,
}
