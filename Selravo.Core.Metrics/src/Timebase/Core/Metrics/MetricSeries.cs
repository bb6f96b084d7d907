using System.Text;

namespace Selravo.Core.Metrics;

/// <summary>
/// One metric's tallying: its name, dimensions, and how its observations roll into a time bucket.
/// </summary>
/// <example>
/// <c>new MetricSeries("Disk:FreeBytes", MetricAggregation.Avg, [new MetricDimension("Drive", "C")])</c>
/// keeps, per closed interval, the average free bytes on drive C — in a bucket named
/// <c>"Disk:FreeBytes:Drive:C:Avg"</c>.
/// </example>
public sealed class MetricSeries
{
	/// <summary>The Key separator. Dimension names and values may not introduce it. </summary>
	const char Separator = ':';

	/// <summary> Builds a series, deriving its <see cref="Key"/> from the metric, its dimensions and its rollup. </summary>
	/// <param name="metric"> The metric's name, as the <see cref="IUsageTracker"/> reports it. </param>
	/// <param name="aggregation"> How the observations in an interval collapse into one number. </param>
	/// <param name="dimensions">
	/// Name-value pairs, in the order they should appear in the Key. They are not sorted here, so
	/// <c>{host, disk}</c> and <c>{disk, host}</c> would be two different series.
	/// </param>
	/// <exception cref="ArgumentException"> When the metric name, or a dimension's name or value, is null or white space. </exception>
	public MetricSeries
	(
		string metric,
		MetricAggregation aggregation = MetricAggregation.Last,
		IReadOnlyList<MetricDimension>? dimensions = null
	)
	{
		// Only the metric name is checked here; dimension names and values are checked while the
		// Key is built, so a bad dimension throws from BuildKey.
		ArgumentException.ThrowIfNullOrWhiteSpace(metric);

		Metric = metric;
		Aggregation = aggregation;
		// A null dimension list becomes empty, so the Key is then just the metric plus any rollup
		// suffix.
		Dimensions = dimensions ?? [];
		Key = BuildKey(Metric, Dimensions, Aggregation);
	}

	/// <summary> The metric this series tallies. </summary>
	public string Metric { get; }

	/// <summary> How observations roll into a bucket. </summary>
	public MetricAggregation Aggregation { get; }

	/// <summary> The dimensions, in Key order. </summary>
	public IReadOnlyList<MetricDimension> Dimensions { get; }

	/// <summary>
	/// The series' identity: the metric, its dimensions and, unless it is <see cref="MetricAggregation.Last"/>, its rollup.
	/// </summary>
	public string Key { get; }

	/// <inheritdoc />
	public override string ToString()
		=> $"{Key} ({Aggregation})";

	/// <summary>
	/// Example: metric "Disk:FreeBytes", dimension Drive=C, rollup Avg gives
	/// "Disk:FreeBytes:Drive:C:Avg". The metric itself is appended unsanitised, so its own
	/// separators stay in the Key.
	/// </summary>
	static string BuildKey
	(
		string metric,
		IReadOnlyList<MetricDimension> dimensions,
		MetricAggregation aggregation
	)
	{
		var sb = new StringBuilder(metric);

		foreach (var d in dimensions)
		{
			ArgumentException.ThrowIfNullOrWhiteSpace(d.Name, nameof(dimensions));
			ArgumentException.ThrowIfNullOrWhiteSpace(d.Value, nameof(dimensions));

			// Each segment is sanitised, so a name or value holding ':' cannot add a segment of
			// its own. Distinct inputs can still collide, because "a:b" and "a.b" both become
			// "a_b".
			sb.Append(Separator).Append(Sanitise(d.Name)).Append(Separator).Append(Sanitise(d.Value));
		}

		// Last adds no suffix, so "Host:Cpu" with Last keys as plain "Host:Cpu", while a Delta
		// series on the same metric keys as "Host:Cpu:Delta".
		if (aggregation is not MetricAggregation.Last)
			sb.Append(Separator).Append(aggregation);

		return sb.ToString();
	}

	/// <summary>
	/// Every character other than a letter, digit, '-' or '_' becomes '_'. For example, "C:\"
	/// becomes "C__". The length is always kept.
	/// </summary>
	static string Sanitise(string segment)
	{
		var sb = new StringBuilder(segment.Length);

		foreach (var c in segment)
			sb.Append(char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_');

		return sb.ToString();
	}
}
