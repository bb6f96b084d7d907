/*
 * Registers one dataset-backed sink instance that serves both as the metric history sink and as a
 * hosted service, then turns on sampling with the interval the caller chose.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Selravo.Core.Metrics;

namespace Selravo.Core.Metrics.Storage;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers metric history and retention storage.
    /// 
    /// The dataset is opened at <paramref name="metricsPath"/> and applies its own retention,
    /// see <see cref="DatasetMetricHistorySink"/>; <paramref name="metricsPath"/> is required.
    /// </summary>
    public static IServiceCollection AddSelravoMetricHistoryStorage(this IServiceCollection services,
        string metricsPath, Action<MetricHistoryStorageOptions, MetricHistoryOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(metricsPath);

        var options = new MetricHistoryStorageOptions { Path = metricsPath };
        var sampling = new MetricHistoryOptions();
        // The callback sees both option objects before anything is registered, but only
        // SampleInterval is carried over from the sampling options.
        configure?.Invoke(options, sampling);

        // TryAdd keeps an earlier options registration, and the sink resolves whichever one is
        // registered.
        services.TryAddSingleton(options);
        services.TryAddSingleton(sp => new DatasetMetricHistorySink(
            sp.GetRequiredService<MetricHistoryStorageOptions>(),
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetService<ILogger<DatasetMetricHistorySink>>()));
        // Both forwards resolve the same singleton, so the instance StartAsync opens is the one
        // receiving Write calls; a separate instance would keep a null dataset and drop every
        // sample.
        services.TryAddSingleton<IMetricHistorySink>(sp => sp.GetRequiredService<DatasetMetricHistorySink>());
        services.AddHostedService(sp => sp.GetRequiredService<DatasetMetricHistorySink>());
        services.AddSelravoMetricHistory(options => options.SampleInterval = sampling.SampleInterval);

        return services;
    }
}
