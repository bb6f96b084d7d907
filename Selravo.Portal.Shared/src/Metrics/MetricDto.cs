using System;
using System.Text.Json.Serialization;

namespace Selravo.Portal.Shared.Metrics;

using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

/// <summary>
/// One component metric's optional numeric context — a limit to lay beside
/// the value, an override of the product's default window and/or of its
/// aggregation policy.
/// </summary>
[SwaggerSchema(Title = "Metric")]
public readonly struct MetricDto
{
    /// <summary>Optional displayed limit for this metric.</summary>
    [JsonPropertyName("l")]
    [SwaggerSchema(Title = "Limit")]
    public double? Limit { get; init; }

    /// <summary>
    /// Optional override of the product's default metric window — how far
    /// back the portal asks for this metric's value. Null means use the
    /// product's own default.
    /// </summary>
    [JsonPropertyName("w")]
    [SwaggerSchema(Title = "Window")]
    public TimeSpan? Window { get; init; }

    /// <summary>
    /// Optional override of the product's metric aggregation policy. Null
    /// means use the product's own default for this metric.
    /// </summary>
    [JsonPropertyName("p")]
    [SwaggerSchema(Title = "Policy")]
    public int? Policy { get; init; }

}
