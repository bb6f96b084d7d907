namespace Selravo.Core.Metrics;

/// <summary>
/// Tunes <see cref="MetricHistorySampler"/>: how often it cuts a sample, and whether the host
/// runtime gauges are collected.
/// </summary>
/// <remarks>
/// The defaults are a 60-second interval with the host runtime metrics on.
/// </remarks>
public sealed class MetricHistoryOptions
{
	/// <summary>
	/// The interval between samples — the cadence of every history series.
	/// </summary>
	public TimeSpan SampleInterval { get; set; } = TimeSpan.FromSeconds(60);

	/// <summary>
	/// Whether the host runtime metrics (<see cref="Metrics.HostRuntimeMetrics"/>) are collected.
	/// </summary>
	public bool HostRuntimeMetrics { get; set; } = true;
}
