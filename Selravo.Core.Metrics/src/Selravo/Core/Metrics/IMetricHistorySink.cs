namespace Selravo.Core.Metrics;

/// <summary>
/// A destination for the periodic metric history. Synchronous, because the sampler hands it a fully-built
/// snapshot.
/// </summary>
public interface IMetricHistorySink
{
    /// <summary>
    /// Stores <paramref name="samples"/> as one point in time.
    /// </summary>
    void Write(IReadOnlyList<MetricSample> samples);
}
