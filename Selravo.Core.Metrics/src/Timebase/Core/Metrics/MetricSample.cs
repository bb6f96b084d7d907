namespace Selravo.Core.Metrics;

/// <summary>
/// One stored reading of a <see cref="MetricSeries"/>, carrying the series (and so the
/// <see cref="MetricSeries.Aggregation"/>) that produced it.
/// </summary>
/// <param name="Series"> The series the reading belongs to. </param>
/// <param name="TimestampUtc"> The close of the interval the reading covers. </param>
/// <param name="Value"> The aggregate, or <see langword="null"/> when nothing was observed in the interval. </param>
public readonly record struct MetricSample(MetricSeries Series, DateTime TimestampUtc, double? Value);
