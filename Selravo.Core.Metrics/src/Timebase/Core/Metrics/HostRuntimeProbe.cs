using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Metrics;

/// <summary>
/// Reports the host process's runtime gauges — CPU, memory, GC and thread pool — as usage metrics.
/// </summary>
/// <remarks>
/// The CPU readings come from <c>Environment.CpuUsage</c> by default; private memory, threads and
/// handles from the current <see cref="Process"/>. A read that throws — on a platform where the OS
/// refuses the query — is logged once per metric, and that metric is removed from the tracker so
/// its silence is definite rather than "last reading unchanged".
/// </remarks>
public sealed class HostRuntimeProbe : IHostRuntimeProbe, IDisposable
{
	/// <summary> Bytes per megabyte, shared by the memory gauges. </summary>
	const double BytesPerMegabyte = 1_048_576;

	/// <summary> The tracker receiving the readings. </summary>
	readonly IUsageTracker _tracker;

	/// <summary> The registry the series are offered to. </summary>
	readonly IMetricSeriesRegistry _registry;

	/// <summary> The clock the cumulative CPU reading is weighed over. </summary>
	readonly TimeProvider _time;

	/// <summary> Where unreadable metrics are noted. </summary>
	readonly ILogger _log;

	/// <summary> Reads the cumulative processor time. </summary>
	readonly Func<TimeSpan> _processorTime;

	/// <summary> The host process, for the memory and thread gauges <c>System.Environment</c> lacks; refreshed per sample. </summary>
	readonly Process _process;

	/// <summary> When the probe was built — the origin of the uptime gauge, and the default last sample. </summary>
	readonly long _startedAt;

	/// <summary> When the probe last sampled — the first reading is weighed from here. </summary>
	long _sampledAt;

	/// <summary> The cumulative processor time at the last sample — <see langword="null"/> when it could not be read. </summary>
	TimeSpan? _processorTimeAtLastSample;

	/// <summary> Whether <see cref="Register"/> has run. </summary>
	bool _registered;

	/// <summary> Whether <see cref="Dispose"/> has run. </summary>
	bool _disposed;

	/// <summary> The metrics already warned about, so an unreadable gauge costs one line rather than one per interval. </summary>
	readonly HashSet<string> _warned = new(StringComparer.Ordinal);

	/// <summary> Builds the probe and takes its first processor-time reading. </summary>
	/// <param name="tracker">The tracker receiving the readings.</param>
	/// <param name="registry">The registry the series are offered to on registration.</param>
	/// <param name="timeProvider">
	/// Supplies the clock the cumulative CPU reading is weighed over; the system clock by default.
	/// </param>
	/// <param name="logger">Where unreadable metrics are noted; the null logger by default.</param>
	/// <param name="processorTime">
	/// Supplies the cumulative processor time — by default <c>Environment.CpuUsage.TotalTime</c>; tests
	/// substitute a fake to control what the first sample does.
	/// </param>
	public HostRuntimeProbe
	(
		IUsageTracker tracker,
		IMetricSeriesRegistry registry,
		TimeProvider? timeProvider = null,
		ILogger<HostRuntimeProbe>? logger = null,
		Func<TimeSpan>? processorTime = null
	)
	{
		_tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
		_registry = registry ?? throw new ArgumentNullException(nameof(registry));
		_time = timeProvider ?? TimeProvider.System;
		_log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HostRuntimeProbe>.Instance;
		// The static lambda captures nothing. A caller-supplied reader may throw, and
		// TryReadProcessorTime absorbs that.
		_processorTime = processorTime ?? (static () => Environment.CpuUsage.TotalTime);
		_process = Process.GetCurrentProcess();
		// The start time is also the first _sampledAt, so the first CPU percentage is weighed over
		// the time since construction.
		_startedAt = _time.GetTimestamp();
		_sampledAt = _startedAt;
		// If this first read fails, the baseline is null and the next good sample reports
		// CpuSeconds but skips the Cpu percentage.
		_processorTimeAtLastSample = TryReadProcessorTime();
	}

	/// <inheritdoc />
	public void Register ()
	{
		// This makes repeat calls a no-op. The registry's GetOrAdd would tolerate repeats anyway,
		// but this skips the loop.
		if (_registered)
			return;

		_registered = true;

		foreach (var series in HostRuntimeMetrics.Series)
			_registry.Register(series);
	}

	/// <inheritdoc />
	public void Sample ()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);

		var now = _time.GetTimestamp();

		if (TryReadProcessorTime() is { } processorTimeNow)
		{
			// The cumulative total goes to the tracker on every good read; the Delta rollup in the
			// sampler turns it into per-interval CPU-seconds.
			_tracker.Reconcile(HostRuntimeMetrics.CpuSeconds, processorTimeNow.TotalSeconds);

			// The elapsed time is measured from the last successful CPU read, not the last Sample
			// call, so a gap of failed reads is spanned by one reading.
			var elapsed = _time.GetElapsedTime(_sampledAt, now);

			// A zero or negative elapsed time would divide by zero or flip the sign, so that
			// sample skips the percentage.
			if
			(
				_processorTimeAtLastSample is { } previous
				&& elapsed > TimeSpan.Zero
			)
			{
				var busy = processorTimeNow - previous;
				// Example: 1.5 s busy over 1 s elapsed on 4 cores gives 1500/1000/4*100 = 37.5
				// percent.
				var percent = busy.TotalMilliseconds / elapsed.TotalMilliseconds / Environment.ProcessorCount * 100;

				// The result is clamped because clock skew or a restarted counter can push the raw
				// figure below 0 or above 100.
				_tracker.Reconcile
				(
					HostRuntimeMetrics.Cpu,
					Math.Clamp(percent, 0, 100)
				);
			}

			// The baseline moves only on a successful read; after a failure, the next success is
			// weighed against the last good reading.
			_processorTimeAtLastSample = processorTimeNow;
			_sampledAt = now;
		}
		else
		{
			// A platform that cannot read CPU time makes both CPU series silent, not stale.
			_tracker.Remove(HostRuntimeMetrics.CpuSeconds);
			// Removing both metrics means the sampler sees no reading and closes these series with
			// a null value instead of repeating the old one.
			_tracker.Remove(HostRuntimeMetrics.Cpu);
		}

		_tracker.Reconcile(HostRuntimeMetrics.ManagedHeap, GC.GetTotalMemory(false) / BytesPerMegabyte);
		_tracker.Reconcile(HostRuntimeMetrics.GcPause, GC.GetTotalPauseDuration().TotalMilliseconds);

		foreach (var generation in HostRuntimeMetrics.Generations)
			_tracker.Reconcile(HostRuntimeMetrics.GcCollections(generation), GC.CollectionCount(generation));

		_tracker.Reconcile(HostRuntimeMetrics.ThreadPoolQueue, ThreadPool.PendingWorkItemCount);
		_tracker.Reconcile(HostRuntimeMetrics.ThreadPoolThreads, ThreadPool.ThreadCount);
		_tracker.Reconcile(HostRuntimeMetrics.ThreadPoolCompleted, ThreadPool.CompletedWorkItemCount);
		// Uptime counts from the probe's construction, not from the OS process start.
		_tracker.Reconcile(HostRuntimeMetrics.Uptime, _time.GetElapsedTime(_startedAt, now).TotalSeconds);

		// Without the Refresh call, the Process properties below would return values cached from
		// an earlier read.
		_process.Refresh();

		// One metric failing to read must not starve the rest of their values.
		Measure(HostRuntimeMetrics.PrivateMemory, () => _process.PrivateMemorySize64 / BytesPerMegabyte);
		// Each Measure call isolates one read, so a failure in one gauge removes only that metric.
		Measure(HostRuntimeMetrics.Threads, () => _process.Threads.Count);
		Measure(HostRuntimeMetrics.Handles, () => _process.HandleCount);
	}

	/// <summary> The cumulative processor time, or <see langword="null"/> when the platform's query throws. </summary>
	TimeSpan? TryReadProcessorTime ()
	{
		try
		{
			return _processorTime();
		}
		catch (Exception ex)
		{
			// All processor-time failures are logged under the CpuSeconds name, so the Cpu metric
			// never gets a warning line of its own.
			WarnOnce(HostRuntimeMetrics.CpuSeconds, ex);

			return null;
		}
	}

	/// <summary>
	/// Reconciles one gauge, noting it once — and making its silence definite — when the platform's
	/// read throws. A metric recorded on an earlier sample is removed too: a gauge that shipped once
	/// and then failed must not keep being carried forward as though it still read the old value.
	/// </summary>
	void Measure (string metric, Func<double> read)
	{
		try
		{
			_tracker.Reconcile(metric, read());
		}
		catch (Exception ex)
		{
			WarnOnce(metric, ex);
			_tracker.Remove(metric);
		}
	}

	/// <summary> Notes an unreadable metric the first time it is seen, and never again. </summary>
	void WarnOnce (string metric, Exception ex)
	{
		// The lock covers only the set, and logging happens outside it. Add returns false on a
		// repeat, so each metric warns at most once for the life of the probe.
		lock (_warned)
		{
			if (!_warned.Add(metric))
				return;
		}

		_log.LogWarning
		(
			ex,
			"Host runtime metric '{Metric}' cannot be read on this platform and will not be recorded: {Error}",
			metric,
			ex.Message
		);
	}

	/// <inheritdoc />
	public void Dispose ()
	{
		if (_disposed)
			return;

		_disposed = true;
		// The process handle is released here, and any later Sample call throws
		// ObjectDisposedException.
		_process.Dispose();
	}
}
