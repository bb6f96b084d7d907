using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selravo.Core.Metrics;

/// <summary>Registers the metrics primitives with the host's <see cref="IServiceCollection"/>.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="UsageTracker"/> as a single shared <see cref="IUsageTracker"/> singleton.
    ///
    /// <para>Uses <see cref="ServiceCollectionDescriptorExtensions.TryAddSingleton{TService}(IServiceCollection, Func{IServiceProvider, TService})"/>, so a test or a
    /// consumer that has registered its own tracker first wins, and this is a safe no-op after that.</para>
    /// </summary>
    /// <remarks>
    /// <see cref="AddSelravoMetricHistory"/> calls this first; registering twice is fine, the <c>TryAdd</c> makes the
    /// second a no-op.
    /// </remarks>
    public static IServiceCollection AddSelravoMetrics(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Missing TimeProvider or logger resolve to null here; the tracker then falls back to the
        // system clock and a no-op logger.
        services.TryAddSingleton<IUsageTracker>(
            sp => new UsageTracker(
                timeProvider: sp.GetService<TimeProvider>(),
                logger: sp.GetService<ILogger<UsageTracker>>()));

        return services;
    }

    /// <summary>
    /// Registers the options, the <see cref="IMetricSeriesRegistry"/>, the <see cref="IHostRuntimeProbe"/> and the
    /// sampler hosted service, after <see cref="AddSelravoMetrics"/>.
    /// </summary>
    public static IServiceCollection AddSelravoMetricHistory(
        this IServiceCollection services,
        Action<MetricHistoryOptions> configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Ensures the tracker the probe and sampler require is present; repeated calls add
        // nothing.
        services.AddSelravoMetrics();

        var options = new MetricHistoryOptions();
        configure?.Invoke(options);

        // TryAdd means that if options were already registered, the configure delegate above still
        // ran but its result is discarded.
        services.TryAddSingleton(options);

        services.TryAddSingleton<IMetricSeriesRegistry, MetricSeriesRegistry>();
        services.TryAddSingleton<IHostRuntimeProbe>(sp => new HostRuntimeProbe(
            tracker: sp.GetRequiredService<IUsageTracker>(),
            registry: sp.GetRequiredService<IMetricSeriesRegistry>(),
            timeProvider: sp.GetService<TimeProvider>(),
            logger: sp.GetService<ILogger<HostRuntimeProbe>>()));
        // The factory reads the registered options rather than the local instance, so an options
        // object registered before this call is the one the sampler sees.
        services.TryAddSingleton<MetricHistorySampler>(sp =>
        {
            var resolved = sp.GetRequiredService<MetricHistoryOptions>();
            return new MetricHistorySampler(
                tracker: sp.GetRequiredService<IUsageTracker>(),
                registry: sp.GetRequiredService<IMetricSeriesRegistry>(),
                sink: sp.GetService<IMetricHistorySink>(),   // optional
                options: resolved,
                timeProvider: sp.GetService<TimeProvider>(),
                logger: sp.GetService<ILogger<MetricHistorySampler>>(),
                runtime: resolved.HostRuntimeMetrics ? sp.GetRequiredService<IHostRuntimeProbe>() : null);
        });
        // One instance: the singleton sampler is also the hosted service.
        services.AddHostedService(sp => sp.GetRequiredService<MetricHistorySampler>());

        return services;
    }
}
