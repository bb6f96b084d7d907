using System;
using System.Collections.Generic;

using Selravo.Core.Metrics;
using Selravo.Explorer.Shared;

namespace Selravo.Explorer.Services;

/// <summary>
/// Publishes the per-source data-profile metrics through the <see cref="IUsageTracker"/>
/// abstraction. Cross-cutting (not tag-policy-specific): any operation that reads or mutates
/// a source's tag set publishes through here, so the reconciliation stays in one place.
///
/// Tracked sources are the ones that actually have a live connection - tracked on connect and
/// untracked on disconnect - so the per-source readouts mirror live health rather than the
/// static registry.
///
/// When a series registry is present, the tracker also registers the source's three control
/// series so they can be found by name.
/// </summary>
internal sealed class SourceMetricsTracker(IUsageTracker? usage = null, IMetricSeriesRegistry? seriesRegistry = null, System.TimeProvider? time = null)
{
    private readonly IUsageTracker? _usage = usage;
    private readonly IMetricSeriesRegistry? _seriesRegistry = seriesRegistry;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly HashSet<string> _tracked = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>Last reconciled tags-in-trends counts, kept so a freshly-tracked source (and a
    /// source whose connection re-establishes) immediately shows a known value.</summary>
    private IReadOnlyDictionary<string, int> _tagsInTrends = new Dictionary<string, int>(StringComparer.Ordinal);

    /// <summary>
    /// Starts publishing for a source - called when its connection is established. The
    /// tags-in-trends gauge is seeded from the last reconciled count and the live-subscription
    /// gauge with zero, each only when the gauge has no value yet.
    /// </summary>
    public void Track(string sourceId)
    {
        // With no usage tracker there is nothing to publish, so tracking is skipped entirely and
        // the set of tracked sources stays empty.
        if (string.IsNullOrEmpty(sourceId) || _usage is null)
        {
            return;
        }

        lock (_gate)
        {
            // A second connect for an already tracked source returns here, so gauges are not
            // reseeded and series are not registered twice.
            if (!_tracked.Add(sourceId))
            {
                return;
            }

            // A source absent from the last reconciled map seeds 0, the int default.
            Establish(ExplorerUsageMetrics.TagsInTrendsOf(sourceId), _tagsInTrends.GetValueOrDefault(sourceId));
            Establish(ExplorerUsageMetrics.LiveSubscriptionsOf(sourceId), 0d);

            if (_seriesRegistry is not null)
            {
                foreach (MetricSeries series in SeriesFor(sourceId))
                {
                    _seriesRegistry.Register(series);
                }
            }
        }
    }

    /// <summary>Stops publishing and drops the metrics - called when the source disconnects.</summary>
    public void Untrack(string sourceId)
    {
        if (string.IsNullOrEmpty(sourceId) || _usage is null)
        {
            return;
        }

        lock (_gate)
        {
            if (!_tracked.Remove(sourceId))
            {
                return;
            }

            if (_seriesRegistry is not null)
            {
                foreach (MetricSeries series in SeriesFor(sourceId))
                {
                    _seriesRegistry.Deregister(series);
                }
            }

            // Removing the gauges means a later reconnect goes through Establish again and reseeds
            // from the last reconciled counts.
            _usage.Remove(ExplorerUsageMetrics.TagsInTrendsOf(sourceId));
            _usage.Remove(ExplorerUsageMetrics.LiveSubscriptionsOf(sourceId));
            _usage.Remove(ExplorerUsageMetrics.LastReadOf(sourceId));
        }
    }

    /// <summary>
    /// Reconciles tags-in-trends for every tracked source from an authoritative per-source
    /// count (sources absent from the map read 0).
    /// </summary>
    public void PublishTagsInTrends(IReadOnlyDictionary<string, int> countsBySource)
    {
        if (_usage is null)
        {
            return;
        }

        lock (_gate)
        {
            // The map is kept even for untracked sources so that a source connecting later starts
            // from this count rather than zero.
            _tagsInTrends = countsBySource;

            // Only tracked sources are reconciled; counts for sources without a live connection
            // are stored but not published.
            foreach (string sourceId in _tracked)
            {
                _usage.Reconcile(ExplorerUsageMetrics.TagsInTrendsOf(sourceId), countsBySource.GetValueOrDefault(sourceId));
            }
        }
    }

    /// <summary>Publishes a live-subscription-count observation from the subscription registry.</summary>
    public void PublishLiveSubscriptions(string sourceId, int count)
    {
        if (_usage is null)
        {
            return;
        }

        lock (_gate)
        {
            // Observations for a source that is not tracked are dropped, so a disconnected source
            // never regains gauges from subscription churn.
            if (_tracked.Contains(sourceId))
            {
                _usage.Reconcile(ExplorerUsageMetrics.LiveSubscriptionsOf(sourceId), count);
            }
        }
    }

    /// <summary>Records that the source was just read (a snapshot fetch or a live sample).</summary>
    public void RecordRead(string sourceId)
    {
        if (_usage is null)
        {
            return;
        }

        lock (_gate)
        {
            if (_tracked.Contains(sourceId))
            {
                // Stored as Unix milliseconds in a double gauge; Get converts it back, so the read
                // time keeps millisecond precision.
                _usage.Reconcile(ExplorerUsageMetrics.LastReadOf(sourceId), _time.GetUtcNow().ToUnixTimeMilliseconds());
            }
        }
    }

    /// <summary>A copy of one source's metrics, for the live refresh.</summary>
    public SourceMetrics Get(string sourceId) => new(
        sourceId,
        (int)(_usage?.Current(ExplorerUsageMetrics.TagsInTrendsOf(sourceId)) ?? 0),
        (int)(_usage?.Current(ExplorerUsageMetrics.LiveSubscriptionsOf(sourceId)) ?? 0),
        _usage?.Current(ExplorerUsageMetrics.LastReadOf(sourceId)) is { } lastRead
            ? DateTimeOffset.FromUnixTimeMilliseconds((long)lastRead)
            : null);

    /// <summary>The three control series a tracked source's metrics are reported around.</summary>
    private static IEnumerable<MetricSeries> SeriesFor(string sourceId)
    {
        yield return new MetricSeries(ExplorerUsageMetrics.TagsInTrendsOf(sourceId));
        yield return new MetricSeries(ExplorerUsageMetrics.LiveSubscriptionsOf(sourceId));
        yield return new MetricSeries(ExplorerUsageMetrics.LastReadOf(sourceId));
    }

    /// <summary>
    /// Seeds a gauge only when the tracker has no value for it, so a value that is already
    /// present is never overwritten.
    /// </summary>
    private void Establish(string metric, double value)
    {
        // Callers reach this only after the usage null check in Track, which is why the
        // null-forgiving operator holds.
        if (_usage!.Current(metric) is null)
        {
            _usage.Seed(metric, value);
        }
    }
}
