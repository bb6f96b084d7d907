using System.Text.Json.Serialization;

namespace Selravo.Historian.App;

/// <summary>
/// Quality bucket reported for a TVQ sample.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TvqQuality
{
    /// <summary>Value is good.</summary>
    Good = 0,
    /// <summary>Value is uncertain.</summary>
    Uncertain = 1,
    /// <summary>Value is bad.</summary>
    Bad = 2,
}
