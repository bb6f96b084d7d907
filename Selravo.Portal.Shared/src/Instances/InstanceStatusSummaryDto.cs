using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Instances;

/// <summary>
/// Instance status summary.
/// </summary>
[SwaggerSchema(Title = "Instance Status Summary")]
public readonly struct InstanceStatusSummaryDto
{
    /// <summary>
    /// Counts keyed by type.
    /// </summary>
    [JsonPropertyName("byType")]
    [SwaggerSchema(Title = "Totals By Type")]
    public Dictionary<string, int> TotalsByType { get; init; }

    /// <summary>
    /// Total active instances.
    /// </summary>
    [JsonPropertyName("total")]
    [SwaggerSchema(Title = "Total Active")]
    public int TotalActive { get; init; }

    /// <summary>
    /// Unassigned instance count.
    /// </summary>
    [JsonPropertyName("unassigned")]
    [SwaggerSchema(Title = "Unassigned Count")]
    public int UnassignedCount { get; init; }
}
