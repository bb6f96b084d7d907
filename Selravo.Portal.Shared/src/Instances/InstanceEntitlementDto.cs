using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Instances;

/// <summary>
/// Instance entitlement consumption.
/// </summary>
[SwaggerSchema(Title = "Entitlement Consumption")]
public readonly struct InstanceEntitlementDto
{
    /// <summary>
    /// Used units.
    /// </summary>
    [JsonPropertyName("u")]
    [SwaggerSchema(Title = "Used")]
    public double? Used { get; init; }

    /// <summary>
    /// Limit units.
    /// </summary>
    [JsonPropertyName("l")]
    [SwaggerSchema(Title = "Limit")]
    public double? Limit { get; init; }

    /// <summary>
    /// Quota window.
    /// </summary>
    [JsonPropertyName("w")]
    [SwaggerSchema(Title = "Window")]
    public TimeSpan? Window { get; init; }

    /// <summary>
    /// Policy code.
    /// </summary>
    [JsonPropertyName("p")]
    [SwaggerSchema(Title = "Policy")]
    public int? Policy { get; init; }
}
