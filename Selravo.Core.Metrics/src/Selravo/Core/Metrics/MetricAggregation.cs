namespace Selravo.Core.Metrics;

/// <summary>
/// How one <see cref="MetricSample"/> carries a metric's value across a sampling interval.
/// </summary>
public enum MetricAggregation
{
    /// <summary>
    /// The current absolute reading, as of the tick that sampled it. Right for a level.
    /// </summary>
    Last,

    /// <summary>
    /// The increase since the previous tick. Right for a monotonic count.
    /// </summary>
    Delta,

    /// <summary>The mean over the interval since the previous tick.</summary>
    Avg,

    /// <summary>The smallest reading since the previous tick.</summary>
    Min,

    /// <summary>The largest reading since the previous tick. Useful for a peak.</summary>
    Max,
}
