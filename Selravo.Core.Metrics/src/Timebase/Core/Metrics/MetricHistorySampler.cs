using System.Collections.Concurrent;
using System.Linq;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Metrics;

/// <summary>
/// Windows each registered <see cref="MetricSeries"/> (see <see cref="IMetricSeriesRegistry"/>)
/// over its own <see cref="MetricSeries.Aggregation"/>, and on each <see cref="MetricHistoryOptions.SampleInterval"/>
/// hands the closed windows' values to an <see cref="IMetricHistorySink"/> (without one, nothing is sampled).
/// </summary>
/// <remarks>
/// The timer runs on the given <see cref="TimeProvider"/>, and each close reads the tracker through
/// <see cref="IUsageTracker.Current"/>. A series that was collected before but has no reading now
/// closes with a <see langword="null"/> value rather than being skipped, so that <i>no traffic</i>
/// and <i>not collecting</i> stay distinguishable in a history plotter.
/// </remarks>
/// <param name="tracker">The tracker read for each series' close reading.</param>
/// <param name="registry">The registered series, re-read on every tick.</param>
/// <param name="sink">Where closed samples are written; <see langword="null"/> when no history is being kept, in which case <see cref="StartAsync"/> logs that and does nothing.</param>
/// <param name="options">Cadence and tuning; defaults to 60-second samples.</param>
/// <param name="timeProvider">The clock the interval periods are measured on; the system clock by default.</param>
/// <param name="logger">Where skipped samples are noted; the null logger by default.</param>
/// <param name="runtime">
/// The host runtime probe — registered on start and sampled on every tick; <see langword="null"/>
/// when the host runtime is not being collected.
/// </param>
public sealed class MetricHistorySampler
(
	IUsageTracker tracker,
	IMetricSeriesRegistry registry,
	IMetricHistorySink? sink = null,
	MetricHistoryOptions? options = null,
	TimeProvider? timeProvider = null,
	ILogger<MetricHistorySampler>? logger = null,
	IHostRuntimeProbe? runtime = null
)
	: IHostedService, IDisposable
{
	/// <summary> The tracker read for each series' close reading. </summary>
	readonly IUsageTracker _tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));

	/// <summary> The registered series, re-read on every tick. </summary>
	readonly IMetricSeriesRegistry _registry = registry ?? throw new ArgumentNullException(nameof(registry));

	/// <summary> Where closed samples are written; <see langword="null"/> when no history is being kept. </summary>
	readonly IMetricHistorySink? _sink = sink;

	/// <summary> Cadence and tuning. </summary>
	readonly MetricHistoryOptions _options = options ?? new MetricHistoryOptions();

	/// <summary> The clock the interval periods are measured on. </summary>
	readonly TimeProvider _time = timeProvider ?? TimeProvider.System;

	/// <summary> Where skipped samples are noted. </summary>
	readonly ILogger _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<MetricHistorySampler>.Instance;

	/// <summary> The host runtime probe, sampled at the head of every tick; <see langword="null"/> when the host runtime is not being collected. </summary>
	readonly IHostRuntimeProbe? _runtime = runtime;

	/// <summary> The running interval timer; <see langword="null"/> between runs. </summary>
	ITimer? _timer;

	/// <summary> Whether <see cref="Dispose"/> has run. </summary>
	bool _disposed;

	/// <summary> A running window per registered series, keyed on <see cref="MetricSeries.Key"/>. </summary>
	readonly ConcurrentDictionary<string, SeriesInterval> _intervals = new(StringComparer.Ordinal);

	/// <inheritdoc />
	public Task StartAsync (CancellationToken cancellationToken)
	{
		// Without a sink there is no timer and no probe registration, so StopAsync's final tick is
		// also skipped.
		if (_sink is null)
		{
			_log.LogDebug
			(
				"Metric history is not being kept: no {Sink} is registered on this host.",
				nameof(IMetricHistorySink)
			);

			return Task.CompletedTask;
		}

		// The probe's series are registered before Sync, so the first Sync already opens their
		// windows.
		_runtime?.Register();

		// Windows open at start, so the first tick closes a full interval. Delta series still
		// yield a null value on that tick, because they have no previous reading.
		Sync();

		// The first tick fires one interval after start; ticks then repeat at that same period.
		_timer = _time.CreateTimer
		(
			_ => Tick(),
			null,
			_options.SampleInterval,
			_options.SampleInterval
		);

		_log.LogInformation
		(
			"Metric history sampling every {Interval}.",
			_options.SampleInterval
		);

		return Task.CompletedTask;
	}

	/// <inheritdoc />
	public Task StopAsync (CancellationToken cancellationToken)
	{
		_timer?.Dispose();
		_timer = null;

		// Land whatever the windows already observed, so shutdown does not silently lose
		// the interval in progress.
		if (_sink is not null)
			Tick();

		return Task.CompletedTask;
	}

	/// <summary>
	/// Closes every window: reads its close value from the tracker, writes the closed samples
	/// to the sink (when there is one), and opens the next window.
	/// </summary>
	void Tick ()
	{
		try
		{
			// The probe runs first, so the closes below read this tick's values instead of the
			// previous tick's.
			RunTimeProbe();
			// Sync runs before the close, so a series registered since the last tick closes here,
			// and a removed one writes nothing.
			Sync();

			// One timestamp stamps every sample in the tick, so the series line up on the same
			// instant.
			var at = _time.GetUtcNow().UtcDateTime;
			List<MetricSample>? closed = null;

			foreach (var interval in _intervals.Values)
			{
				// Close returns null only for a series that has never had a reading; those are
				// left out of the batch.
				if (interval.Close(_tracker.Current(interval.Series.Metric), at) is { } sample)
					(closed ??= []).Add(sample);
			}

			// The sink is skipped when no series produced a sample.
			if (closed is not null)
				_sink?.Write(closed);
		}
		catch (Exception ex)
		{
			// Observing must never disturb the host.
			_log.LogWarning(ex, "A metric history sample was dropped: {Error}", ex.Message);
		}
	}

	/// <summary>
	/// Takes the host runtime probe's readings ahead of closing the windows. Its failure is logged
	/// and must not keep the rest of the tick from running.
	/// </summary>
	void RunTimeProbe ()
	{
		if (_runtime is null)
			return;

		try
		{
			_runtime.Sample();
		}
		catch (Exception ex)
		{
			_log.LogWarning
			(
				ex,
				"The host runtime probe threw and this tick's readings were dropped: {Error}",
				ex.Message
			);
		}
	}

	/// <summary>
	/// Reconciles the running windows against the registry: a series registered after start gets
	/// a window and — for a rollup that buffers observations — a subscription on its metric; a
	/// series replaced by another instance under the same Key, or removed since, drops its stale
	/// window and subscription. Every registered Key has a window after the first loop, so equal
	/// counts mean there is nothing stale to drop.
	/// </summary>
	void Sync ()
	{
		var registered = _registry.Series;

		foreach (var series in registered)
		{
			if (_intervals.TryGetValue(series.Key, out var existing))
			{
				// The same instance means the window and its buffered observations carry on.
				if (ReferenceEquals(existing.Series, series))
					continue;

				// Same Key, different series: the old window's identity is stale.
				Drop(series.Key);
			}

			var interval = new SeriesInterval(series);

			// TryAdd can fail if a concurrent Sync (for example, a tick racing StopAsync) added
			// the Key first; then this interval is discarded without subscribing.
			if (_intervals.TryAdd(series.Key, interval))
			{
				// After TryAdd, so a racing subscriber never sees an unregistered window.
				if (series.Aggregation is MetricAggregation.Avg or MetricAggregation.Min or MetricAggregation.Max)
					interval.Subscription = _tracker.Subscribe(series.Metric, usage => interval.Observe(usage.Value));
			}
		}

		// Every registered Key now has a window, so equal counts mean there are no extra windows
		// to drop.
		if (_intervals.Count == registered.Count)
			return;

		var live = registered.Select(s => s.Key).ToHashSet(StringComparer.Ordinal);

		foreach (var key in _intervals.Keys)
		{
			if (!live.Contains(key))
				Drop(key);
		}
	}

	/// <summary> Drops a window and its tracker subscription. </summary>
	void Drop (string key)
	{
		// Disposing the subscription stops further Observe calls into the removed window.
		if (_intervals.TryRemove(key, out var removed))
			removed.Subscription?.Dispose();
	}

	/// <inheritdoc />
	public void Dispose ()
	{
		if (_disposed)
			return;

		_disposed = true;

		// Stop the clock: a timer left running would tick across the disposed windows below and
		// throw from its callback thread.
		_timer?.Dispose();
		_timer = null;

		foreach (var interval in _intervals.Values)
			interval.Subscription?.Dispose();

		// Sampling stops for good after this; a later tick would find no windows.
		_intervals.Clear();
	}
}

/// <summary>
/// One series' sampling window. Last and Delta close over the tracker's cumulative reading: Delta
/// is the increase since the previous interval's reading.
/// </summary>
/// <remarks>
/// The buffering rollups (<see cref="MetricAggregation.Avg"/>, <see cref="MetricAggregation.Min"/>
/// and <see cref="MetricAggregation.Max"/>) close over the observations of the interval, buffered
/// as they land via a tracker subscription, together with the close reading.
/// </remarks>
sealed class SeriesInterval
{
	/// <summary> The series this window belongs to. </summary>
	readonly MetricSeries _series;

	/// <summary> Guards the observation buffer; held briefly, never across the subscriber callback. </summary>
	readonly Lock _gate;

	/// <summary> Observations in the current interval — reset at each close. </summary>
	int _count;

	/// <summary> Sum of the observations in the current interval. </summary>
	double _sum;

	/// <summary> Minimum of the observations in the current interval. </summary>
	double _min;

	/// <summary> Maximum of the observations in the current interval. </summary>
	double _max;

	/// <summary> The previous close reading, for <see cref="MetricAggregation.Delta"/>. </summary>
	double? _previousReading;

	/// <summary> Whether the series has ever had a reading (distinguishes "not collected" from "nothing this interval"). </summary>
	bool _wasKnown;

	/// <summary> Creates a window for the series. </summary>
	public SeriesInterval (MetricSeries series)
	{
		_series = series;
		_gate = new Lock();
	}

	/// <summary> The series this window belongs to. </summary>
	public MetricSeries Series
		=> _series;

	/// <summary> The tracker subscription observing this series; <see langword="null"/> for Last and Delta. </summary>
	public IDisposable? Subscription { get; set; }

	/// <summary> Records one observation (for <see cref="MetricAggregation.Avg"/>, <see cref="MetricAggregation.Min"/>
	/// and <see cref="MetricAggregation.Max"/>) in the running interval. </summary>
	public void Observe (double value)
	{
		using (_gate.EnterScope())
			Fold(value);
	}

	/// <summary> Closes the window, folding in the <paramref name="reading"/> and reducing it per its Aggregation. </summary>
	/// <param name="reading"> The tracker's current reading for the series; <see langword="null"/> when it is not collected. </param>
	/// <param name="at"> The close instant, used to stamp the sample. </param>
	/// <returns>
	/// The closed sample; a sample with a <see langword="null"/> value when the series had a reading
	/// before but has none now; or <see langword="null"/> when the series has never had a reading.
	/// </returns>
	public MetricSample? Close (double? reading, DateTime at)
	{
		using (_gate.EnterScope())
		{
			// A missing reading clears the Delta baseline too, so after the series returns its
			// first Delta is null, not a jump across the gap.
			if (reading is not { } value)
			{
				var existing = _wasKnown;

				_previousReading = null;
				_wasKnown = false;

				Reset();

				// This returns one null-valued sample on the first missing interval. After that
				// _wasKnown is false, so further missing intervals return nothing.
				return existing
					? new MetricSample(_series, at, null)
					: null;
			}

			// The close reading counts as an observation. Example: observations 2 and 4 with a
			// close of 6 give Avg 4, Min 2, Max 6.
			Fold(value);

			// Avg cannot divide by zero here, because the Fold call above always leaves _count at
			// 1 or more.
			double? aggregate = _series.Aggregation switch
			{
				MetricAggregation.Last => value,
				MetricAggregation.Delta => Increase(value),
				MetricAggregation.Avg => _sum / _count,
				MetricAggregation.Min => _min,
				MetricAggregation.Max => _max,
				_ => value
			};

			// The baseline is stored after the switch, so Increase compares against the previous
			// interval's reading.
			_previousReading = value;
			_wasKnown = true;

			Reset();

			return new MetricSample(_series, at, aggregate);
		}
	}

	/// <summary>
	/// The increase over the previous interval. A drop means the cumulative reading restarted, so
	/// the reading itself is this interval's increase.
	/// </summary>
	double? Increase (double reading)
		=> _previousReading is double previous
			? reading >= previous ? reading - previous : reading
			: null;

	/// <summary> Folds one observation into the running interval. </summary>
	void Fold (double value)
	{
		// The first observation seeds the minimum and maximum, so the zeros left by Reset never
		// enter them.
		if (_count is 0)
		{
			_min = value;
			_max = value;
		}
		else
		{
			if (value < _min) _min = value;
			if (value > _max) _max = value;
		}

		_sum += value;
		_count++;
	}

	/// <summary> Clears the running interval for the next one. </summary>
	void Reset ()
	{
		_count = 0;
		_sum = 0;
		_min = 0;
		_max = 0;
	}
}
