using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Swashbuckle.AspNetCore.Annotations;

namespace Selravo.Portal.Shared.Metrics;

/// <summary>
/// A charted range of metric values: its series and the time and value
/// domains they span.
/// </summary>
[SwaggerSchema(Title = "Metric Range")]
public readonly struct MetricRangeDto
{
    /// <summary>
    /// One entry per charted name. Each series carries its own points, so series may differ in
    /// length and timestamps.
    /// </summary>
    [JsonPropertyName("series")]
    public IReadOnlyList<MetricSeriesDto> Series { get; init; }

    /// <summary>
    /// The time span the chart covers, sent alongside the points. An empty or sparse series still
    /// has a defined x-axis.
    /// </summary>
    [JsonPropertyName("xDomain")]
    public MetricDomainDto XDomain { get; init; }

    /// <summary>
    /// Min and Max are non-nullable, so a range with no values still has to send numbers here.
    /// </summary>
    [JsonPropertyName("yDomain")]
    public MetricRangeBoundsDto YDomain { get; init; }
}

/// <summary>One named series of points in a <see cref="MetricRangeDto"/>.</summary>
[SwaggerSchema(Title = "Metric Series")]
public readonly struct MetricSeriesDto
{
    [JsonPropertyName("name")]
    public string Name { get; init; }

    [JsonPropertyName("points")]
    public IReadOnlyList<MetricPointDto> Points { get; init; }
}

/// <summary>A single sample: its time and value, null where no value exists.</summary>
[SwaggerSchema(Title = "Metric Point")]
public readonly struct MetricPointDto
{
    /// <summary>
    /// Serialized as System.Text.Json's ISO 8601 DateTime form; the Kind of the value decides
    /// whether an offset or Z is written.
    /// </summary>
    [JsonPropertyName("t")]
    public DateTime T { get; init; }

    /// <summary>
    /// Null marks a gap at T with no value. A client that reads it as zero would draw a false dip.
    /// </summary>
    [JsonPropertyName("v")]
    public double? V { get; init; }
}

/// <summary>The time span a range covers.</summary>
[SwaggerSchema(Title = "Metric Time Domain")]
public readonly struct MetricDomainDto
{
    [JsonPropertyName("from")]
    public DateTime From { get; init; }

    [JsonPropertyName("to")]
    public DateTime To { get; init; }
}

/// <summary>The value bounds a range covers.</summary>
[SwaggerSchema(Title = "Metric Value Bounds")]
public readonly struct MetricRangeBoundsDto
{
    [JsonPropertyName("min")]
    public double Min { get; init; }

    [JsonPropertyName("max")]
    public double Max { get; init; }
}
