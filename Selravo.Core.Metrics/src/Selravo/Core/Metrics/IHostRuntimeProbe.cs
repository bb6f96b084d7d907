namespace Selravo.Core.Metrics;

/// <summary>
/// The built-in host-health series, registered into an <see cref="IMetricSeriesRegistry"/> under
/// <c>host.*</c>.
///
/// <para>The sampler hosted service uses it when the composition root asked for host runtime series (see
/// <see cref="MetricHistoryOptions.HostRuntimeMetrics"/>).</para>
/// </summary>
public interface IHostRuntimeProbe
{
    /// <summary>Registers the <c>host.*</c> series.</summary>
    void Register();

    /// <summary>Refreshes each <c>host.*</c> reading on the shared <see cref="IUsageTracker"/>.</summary>
    void Sample();
}
