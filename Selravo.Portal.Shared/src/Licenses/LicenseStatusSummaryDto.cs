/*
 * Counts licenses per status under plain JSON keys draft, active, expired, inactive and total.
 */
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Licenses;

[SwaggerSchema(Title = "License Status Summary")]
public readonly struct LicenseStatusSummaryDto
{
    [JsonPropertyName("draft"),    SwaggerSchema(Title = "Draft")]    public int Draft { get; init; }
    [JsonPropertyName("active"),   SwaggerSchema(Title = "Active")]   public int Active { get; init; }
    [JsonPropertyName("expired"),  SwaggerSchema(Title = "Expired")]  public int Expired { get; init; }
    [JsonPropertyName("inactive"), SwaggerSchema(Title = "Inactive")] public int Inactive { get; init; }
    /// <summary>
    /// Stored as its own value, so nothing in this struct makes it equal the sum of the four counts
    /// above.
    /// </summary>
    [JsonPropertyName("total"),    SwaggerSchema(Title = "Total")]    public int Total { get; init; }
}
