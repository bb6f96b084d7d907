namespace Selravo.Collector.Configuration;

using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

using System.Linq;

using System.Reflection;

using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// DI wiring for the collector host's configuration migration engine: every concrete
/// <see cref="IDocumentMigration"/> in the host assembly registered as a singleton, plus a
/// startup-buildable <see cref="MigrationRunnerSet"/> - the host's well-known-file runners
/// (<c>collectors.config</c>, <c>historians.config</c>) plus the loaded plugins' declared schema
/// migrations folded in as downstream passes
/// (<see cref="CollectorsConfigMigration.DownstreamPassesFor"/>), and the <c>collectors.config</c>
/// runner the startup orchestrator drives.
/// </summary>
internal static class MigrationEngineRegistration
{
    /// <summary>
    /// The assembly the collector host's migration steps live in.
    /// </summary>
    public static Assembly HostAssembly { get; } = typeof(CollectorsStep).Assembly;

    public static IServiceCollection AddMigrationEngine(this IServiceCollection services)
    {
        // Each discovered step type gets its own factory registration, so resolving the enumerable
        // yields one instance per step with constructor dependencies from the container.
        foreach (var migrationType in MigrationDiscovery.DocumentMigrationTypesIn(HostAssembly))
        {
            services.AddSingleton(typeof(IDocumentMigration),
                sp => (IDocumentMigration)ActivatorUtilities.CreateInstance(sp, migrationType));
        }

        // The loaded plugins' declared schema migrations join the same run as downstream passes.
        services.AddSingleton(sp => MigrationRunnerSet.Build(
            sp.GetServices<IDocumentMigration>().ToList(),
            CollectorsConfigMigration.DownstreamPassesFor(sp.GetServices<IPluginSchemaMigrations>().ToList())));

        // Startup fails fast here when no step targets collectors.config, instead of later at the
        // first migration run.
        services.AddSingleton(sp =>
            sp.GetRequiredService<MigrationRunnerSet>().For("collectors.config")
            ?? throw new InvalidOperationException("No collectors.config migration runner was built."));

        return services;
    }

}
