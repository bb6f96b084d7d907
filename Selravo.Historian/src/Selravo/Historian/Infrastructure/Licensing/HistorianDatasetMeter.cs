using Selravo.Core.Metrics;

namespace Selravo.Historian.Infrastructure.Licensing;

/// <summary>
/// Keeps the per-dataset metric namespace honest. Call <see cref="TrackDataset"/> when a dataset
/// is configured and <see cref="UntrackDataset"/> when it is removed; the meter seeds the dynamic
/// series at zero and registers the definition, so an empty dataset still reports as empty instead
/// of as nothing. Both calls are idempotent.
/// </summary>
public sealed class HistorianDatasetMeter
{
    private readonly IUsageTracker? _usage;
    private readonly IMetricSeriesRegistry? _seriesRegistry;

    public HistorianDatasetMeter(IUsageTracker? usage = null, IMetricSeriesRegistry? seriesRegistry = null)
    {
        _usage = usage;
        _seriesRegistry = seriesRegistry;
    }

    public void TrackDataset(string dataset)
    {
        // Without a usage tracker nothing is seeded or registered, even when a series registry is
        // present.
        if (string.IsNullOrEmpty(dataset) || _usage is null) return;

        foreach (var metric in new[] { HistorianUsageMetrics.ReadsIn(dataset), HistorianUsageMetrics.WritesIn(dataset) })
        {
            // Only counters with no current value are seeded at 0, so re-tracking an existing
            // dataset keeps its counts.
            if (!_usage.Current(metric).HasValue) _usage.Seed(metric, 0d);
        }
        foreach (var series in SeriesFor(dataset))
        {
            _seriesRegistry?.Register(series);
        }
    }

    public void UntrackDataset(string dataset)
    {
        if (string.IsNullOrEmpty(dataset) || _usage is null) return;

        foreach (var series in SeriesFor(dataset))
        {
            _seriesRegistry?.Deregister(series);
            // Removes the stored value of every series, including the Last ones that are never
            // seeded here.
            _usage.Remove(series.Metric);
        }
    }

    private static IEnumerable<MetricSeries> SeriesFor(string dataset)
    {
        // Tags, size and age report the latest value; reads and writes report the change since the
        // last report.
        yield return new MetricSeries(HistorianUsageMetrics.TagsIn(dataset), MetricAggregation.Last);
        yield return new MetricSeries(HistorianUsageMetrics.ReadsIn(dataset), MetricAggregation.Delta);
        yield return new MetricSeries(HistorianUsageMetrics.WritesIn(dataset), MetricAggregation.Delta);
        yield return new MetricSeries(HistorianUsageMetrics.SizeOf(dataset), MetricAggregation.Last);
        yield return new MetricSeries(HistorianUsageMetrics.AgeOf(dataset), MetricAggregation.Last);
    }
}
