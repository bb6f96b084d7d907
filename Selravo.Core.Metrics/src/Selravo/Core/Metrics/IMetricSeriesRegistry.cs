namespace Selravo.Core.Metrics;

/// <summary>
/// The live set of <see cref="MetricSeries"/> the periodic sampler tracks.
/// </summary>
public interface IMetricSeriesRegistry
{
    /// <summary>
    /// Registers <paramref name="series"/> and returns it.
    /// </summary>
    MetricSeries Register(MetricSeries series);

    /// <summary>Removes <paramref name="series"/>; returns whether it was registered.</summary>
    bool Deregister(MetricSeries series);

    /// <summary>Every registered series.</summary>
    IReadOnlyList<MetricSeries> Series { get; }
}
