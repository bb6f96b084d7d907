using System.Collections.Concurrent;

namespace Selravo.Core.Metrics;

/// <summary>
/// Holds the registered <see cref="MetricSeries"/>, keyed on <see cref="MetricSeries.Key"/>.
/// </summary>
/// <remarks>
/// Series names are global: two registrants registering the same Key compare equal, so the first
/// instance is kept.
/// </remarks>
public sealed class MetricSeriesRegistry : IMetricSeriesRegistry
{
	/// <summary> Registers a series, keyed on <see cref="MetricSeries.Key"/>. </summary>
	/// <remarks>
	/// Idempotent: the series already holding that Key is returned instead, so equal series share
	/// the first instance.
	/// </remarks>
	/// <param name="series"> The series to register. </param>
	/// <returns>
	/// The series this registry now holds for that Key — the argument when it was unregistered, the
	/// existing registration otherwise.
	/// </returns>
	public MetricSeries Register (MetricSeries series)
	{
		ArgumentNullException.ThrowIfNull(series);

		// GetOrAdd never replaces the existing entry, so a second instance with an equal Key is
		// dropped and the first one is returned to both callers.
		return _series.GetOrAdd(series.Key, series);
	}

	/// <summary> Removes the series a registrant registered (matched by its Key). </summary>
	/// <param name="series"> The registered series to remove. </param>
	/// <returns> <see langword="true"/> when the series was registered and has been removed. </returns>
	public bool Deregister (MetricSeries series)
	{
		ArgumentNullException.ThrowIfNull(series);

		// The removal goes by Key alone, so passing any instance with an equal Key removes
		// whichever instance is registered.
		return _series.TryRemove(series.Key, out _);
	}

	/// <inheritdoc />
	public IReadOnlyList<MetricSeries> Series
		=> [ .. _series.Values ];

	/// <summary> Registered series, by Key. </summary>
	readonly ConcurrentDictionary<string, MetricSeries> _series = new(StringComparer.Ordinal);
}
