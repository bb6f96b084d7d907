using System.Runtime.CompilerServices;

namespace Selravo.Portal.Shared.Messages;

/// <summary>
/// Geolocation data derived from the requestor's IP
/// </summary>
/// <remarks>
/// When the geolocation lookup is degraded, only <see cref="Continent"/> and
/// <see cref="Currency"/> are populated; every other field (including
/// <see cref="IP"/>) is null.
/// </remarks>
public record Location
{
    /// <summary>Client IP; null when the geo lookup is degraded.</summary>
    public string? IP { get; init; }

    /// <summary>
    /// One of the two fields still set when the lookup is degraded, so code reading a Location
    /// cannot rely on IP or Country being present.
    /// </summary>
    public string? Continent { get; init; }

    public string? Country { get; init; }

    public string? Region { get; init; }

    public string? City { get; init; }

    public string? Zip { get; init; }

    /// <summary>
    /// Latitude and Longitude are nullable separately. Check both before placing a point on a map.
    /// </summary>
    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? Timezone { get; init; }

    /// <summary>
    /// Kept even in degraded mode, next to Continent.
    /// </summary>
    public string? Currency { get; init; }
}
