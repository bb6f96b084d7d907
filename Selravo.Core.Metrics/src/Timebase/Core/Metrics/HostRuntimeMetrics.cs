namespace Selravo.Core.Metrics;

/// <summary>
/// The names the host's own runtime gauges report under, and the series that keep their history — the
/// CPU, memory, GC and thread-pool numbers of the runtime the node is running on.
/// </summary>
public static class HostRuntimeMetrics
{
	/// <summary>The prefix carrying the host runtime gauges. </summary>
	public const string Prefix = "Host:";

	/// <summary> CPU busy percentage since the previous sample (last). </summary>
	public const string Cpu = "Host:Cpu";

	/// <summary> Total processor time consumed, in CPU-seconds (delta — reconciled absolutely). </summary>
	public const string CpuSeconds = "Host:CpuSeconds";

	/// <summary> Private memory, in megabytes (last). </summary>
	public const string PrivateMemory = "Host:PrivateMemory";

	/// <summary> Managed heap size, in megabytes (last). </summary>
	public const string ManagedHeap = "Host:ManagedHeap";

	/// <summary>
	/// Collections at a generation (delta — reconciled absolutely); the generation sits in the key,
	/// so each <see cref="Generations"/> entry is its own series.
	/// </summary>
	/// <param name="generation">The generation, 0 through 2.</param>
	public static string GcCollections (int generation)
		=> $"{Prefix}GcCollections:Gen:{generation}";

	/// <summary> Milliseconds paused in garbage collection since the process started (delta — reconciled absolutely). </summary>
	public const string GcPause = "Host:GcPause";

	/// <summary> Items waiting in the thread pool's queue (last). </summary>
	public const string ThreadPoolQueue = "Host:ThreadPoolQueue";

	/// <summary> Threads in the thread pool (last). </summary>
	public const string ThreadPoolThreads = "Host:ThreadPoolThreads";

	/// <summary> Work items the thread pool has completed (delta — reconciled absolutely). </summary>
	public const string ThreadPoolCompleted = "Host:ThreadPoolCompleted";

	/// <summary> OS threads in the process (last). </summary>
	public const string Threads = "Host:Threads";

	/// <summary> OS handles on the process (last). </summary>
	public const string Handles = "Host:Handles";

	/// <summary> The generations collected — the values the generation segment of <see cref="GcCollections(int)"/> takes. </summary>
	public static readonly IReadOnlyList<int> Generations = [ 0, 1, 2 ];

	/// <summary> The host runtime gauges, registered by <see cref="HostRuntimeProbe.Register"/>. </summary>
	public static readonly IReadOnlyList<MetricSeries> Series =
	[
		new(Cpu),
		new(CpuSeconds, MetricAggregation.Delta),
		new(PrivateMemory),
		new(ManagedHeap),
		new(GcCollections(0), MetricAggregation.Delta),
		new(GcCollections(1), MetricAggregation.Delta),
		new(GcCollections(2), MetricAggregation.Delta),
		new(GcPause, MetricAggregation.Delta),
		new(ThreadPoolQueue),
		new(ThreadPoolThreads),
		new(ThreadPoolCompleted, MetricAggregation.Delta),
		new(Threads),
		new(Handles),
		new(Uptime)
	];

	/// <summary>
	/// Seconds the host process has been running, since the probe was built (last).
	/// </summary>
	public const string Uptime = "Host:Uptime";
}
