/*
 * Registers Explorer's services and does real work during registration: it resolves the plugin
 * directory, starts the source host synchronously, and registers each discovered source module and
 * library migration as a singleton instance. The host's reload callback and unload guard need
 * services that exist only once the container is built, so they reach them through a
 * DeferredServiceProvider that is registered here. On reload, the module registry is rebuilt
 * before the supervisor reconciles the background actors against the configured source records.
 * Several singletons are built by factories that read configuration values with defaults.
 */
namespace Selravo.Explorer.Extensions;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Selravo.Core.Configuration;
using Selravo.Core.Metrics;
using Selravo.Core.Plugins;
using Selravo.Explorer.Background;
using Selravo.Explorer.Migration;
using Selravo.Explorer.Migration.Sources;
using Selravo.Explorer.Plugins;
using Selravo.Explorer.Providers.Orchestrators;
using Selravo.Explorer.Services;
using Selravo.Explorer.Source.Abstractions.Interfaces;

/// <summary>
/// Extension methods for registering Explorer services.
/// </summary>
public static class ExplorerServiceExtensions
{
    /// <summary>
    /// Registers Explorer services in the DI container.
    /// </summary>
    public static IServiceCollection AddExplorerServices(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMigrationEngine();
        services.AddSingleton<SourceConfigService>();
        services.AddSingleton<IRealtimeDataBroadcaster, ExplorerHubBroadcaster>();
        services.AddSingleton<SourceRegistry>();
        // The registry is given a selector from an instance to its module; the unload guard below
        // calls IsModuleInUse on this same singleton.
        services.AddSingleton(new PluginInstanceRegistry<SourceInstance>(si => si.Module));

        services.AddSingleton<SourceMetricsTracker>(sp => new SourceMetricsTracker(
            sp.GetService<IUsageTracker>(),
            sp.GetService<IMetricSeriesRegistry>(),
            null));
        services.AddSingleton<SubscriptionRegistry>();

        // The module registry is rebuilt from the loaded source modules whenever the plugins are reloaded.
        services.AddSingleton<SourceModuleRegistry>();

        // The source-side plugin context factory — see SourcePluginContextFactory.
        services.AddSingleton<SourcePluginContextFactory>();

        // Discover source modules at runtime by scanning the plugin directory.
        var sourcesConfig = configuration.GetValue<string>("Plugins");
        // An empty or whitespace Plugins setting falls back to "Plugins" before the path is
        // resolved.
        var activePluginsDir = SelravoPathResolver.Resolve(
            string.IsNullOrWhiteSpace(sourcesConfig) ? "Plugins" : sourcesConfig,
            "Explorer",
            "Plugins");

        // The host callbacks below read Current only when they run, not now, because no service
        // provider exists while services are still being registered.
        var deferredProvider = new DeferredServiceProvider();
        services.AddSingleton(deferredProvider);

        var sourceHost = new ExplorerSourceHost(
            activePluginsDir,
            async (reloaded, ct) =>
            {
                var p = deferredProvider.Current;
                var discovered = p.GetRequiredService<SourceModuleRegistry>();
                // Rebuilding first means the reconciliation that follows runs against a registry
                // that already holds the reloaded modules.
                discovered.Rebuild(reloaded.Current.Select(b => b.Module));

                // Reconcile the background actors against the newly-current source list.
                var configSvc = p.GetRequiredService<SourceConfigService>();
                var supervisor = p.GetRequiredService<SourceSupervisor>();
                // Each configured record is projected to a SourceRecord carrying an empty string
                // as its last field.
                var backgroundRecords = configSvc.GetSourceRecords()
                    .Select(r => new SourceRecord(r.Id, r.Name, r.Type, r.Enabled, ""))
                    .ToList();
                await supervisor.ReconcileAsync(backgroundRecords, ct);
            },
            // Never unload a version a live source still runs on.
            binding => deferredProvider.Current
                .GetRequiredService<PluginInstanceRegistry<SourceInstance>>()
                .IsModuleInUse(binding.Module),
            new Serilog.Extensions.Logging.SerilogLoggerFactory(Log.Logger));

        // Initialization blocks here because the modules it loads must be known before this method
        // can register them further down.
        sourceHost.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
        services.AddSingleton(sourceHost);

        var sourceModules = sourceHost.GetModules();
        // Distinct scans each assembly once; for example, three modules from two assemblies lead
        // to two assemblies being searched for library migrations.
        var libraryMigrations = SourceModuleDiscovery.DiscoverLibraryMigrations(
            sourceModules.Select(m => m.GetType().Assembly).Distinct());

        Log.Logger.Information("Explorer discovered {Count} source type(s): {Types}", sourceModules.Count,
            sourceModules.Count == 0 ? "(none)" : string.Join(", ", sourceModules.Select(m => m.TypeName)));

        // Modules and migrations found at startup are registered as fixed instances, and a later
        // reload updates the module registry but not these registrations.
        foreach (var module in sourceModules)
        {
            services.AddSingleton(module);
        }
        foreach (var lm in libraryMigrations)
        {
            services.AddSingleton(lm);
        }

        // Source orchestrators
        services.AddSingleton<SourceOrchestrator>();

        // Portal source-plugin orchestrators
        services.AddSingleton<HistoricalDataOrchestrator>();
        services.AddSingleton<StatsDataOrchestrator>();
        services.AddSingleton<RawDataOrchestrator>();
        services.AddSingleton<RealtimeDataOrchestrator>();
        services.AddSingleton<SubscriptionOrchestrator>();
        services.AddSingleton<SourceHealthTracker>();

        services.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            // A missing Explorer:Browse:SearchTimeoutMs falls back to 5000; the value is read
            // once, when the orchestrator is first resolved.
            var searchTimeoutMs = config.GetValue<int?>("Explorer:Browse:SearchTimeoutMs") ?? 5000;
            return new BrowsableSourceOrchestrator(
                sp.GetRequiredService<PluginInstanceRegistry<SourceInstance>>(),
                sp.GetRequiredService<SourceConfigService>(),
                sp.GetRequiredService<ILogger<BrowsableSourceOrchestrator>>(),
                sp.GetRequiredService<SourceHealthTracker>(),
                searchTimeoutMs);
        });

        services.AddSingleton<PluginRuntimeStore>();
        services.AddSingleton(sp =>
        {
            var instances = sp.GetRequiredService<PluginInstanceRegistry<SourceInstance>>();
            // The monitor receives a delegate, so each call takes a fresh Snapshot of the instance
            // registry and pairs each instance Id with its instance object.
            return new PluginConnectionMonitor(
                sp.GetRequiredService<PluginRuntimeStore>(),
                () => instances.Snapshot().Select(si => new KeyValuePair<string, object?>(si.Id, si.Instance)),
                log: sp.GetRequiredService<ILoggerFactory>().CreateLogger<PluginConnectionMonitor>());
        });
        services.AddSingleton<Selravo.Core.Activity.IActivityBroadcaster, Selravo.Explorer.Services.ExplorerActivityBroadcaster>();
        // Sources:DeployTimeoutSeconds defaults to 15 and becomes a TimeSpan, so a setting of 30
        // gives a 30-second deploy timeout.
        services.AddSingleton<ISourceDeployer>(sp => new SourceDeployer(
            sp.GetRequiredService<SourceModuleRegistry>(),
            sp.GetRequiredService<SourcePluginContextFactory>(),
            sp.GetRequiredService<PluginInstanceRegistry<SourceInstance>>(),
            sp.GetRequiredService<SubscriptionRegistry>(),
            sp.GetRequiredService<SourceConfigService>(),
            TimeSpan.FromSeconds(sp.GetRequiredService<IConfiguration>().GetValue<int>("Sources:DeployTimeoutSeconds", 15)),
            sp.GetRequiredService<ILoggerFactory>().CreateLogger<SourceDeployer>()));

        // ActivatorUtilities fills the supervisor's other constructor parameters from the
        // container and passes this delegate explicitly; each call asks the source host for a
        // type's binding version at that moment rather than a captured value.
        services.AddSingleton<SourceSupervisor>(sp =>
            ActivatorUtilities.CreateInstance<SourceSupervisor>(
                sp,
                new System.Func<string, long>(type => sp.GetRequiredService<ExplorerSourceHost>().GetBindingVersion(type))));

        services.AddHostedService<ExplorerWorker>();

        // Visual configuration provider, also run as a hosted service.
        services.AddSingleton<VisualConfigurationProvider>(sp => new VisualConfigurationProvider(
            sp.GetRequiredService<IConfiguration>(),
            sp.GetRequiredService<ILogger<VisualConfigurationProvider>>(),
            sp.GetRequiredService<SourceConfigService>(),
            sp.GetRequiredService<Selravo.Core.Configuration.Migration.MigrationRunnerSet>(),
            sp.GetRequiredService<SourceMetricsTracker>()));
        // The hosted-service registration resolves the same singleton, so a single
        // VisualConfigurationProvider instance serves both as a service and as a hosted service.
        services.AddHostedService(sp => sp.GetRequiredService<VisualConfigurationProvider>());

        return services;
    }
}
