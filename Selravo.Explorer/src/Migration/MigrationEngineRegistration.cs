using Microsoft.Extensions.DependencyInjection;
using Selravo.Core.Configuration.Migration;
using Selravo.Explorer.Source.Abstractions.Interfaces;

namespace Selravo.Explorer.Migration;

/// <summary>
/// Registration of the configuration-migration engine into the Explorer host's
/// dependency-injection container.
///
/// The engine primitives live in the shared runtime and are
/// assembly-agnostic; this file wires the Explorer-owned side: the folder's
/// <see cref="IDocumentMigration"/> implementations and the
/// <see cref="MigrationRunnerSet"/> bound to the Explorer's plugin-schema passes
/// (see <see cref="ExplorerMigrationPasses"/>).
/// </summary>
internal static class MigrationEngineRegistration
{
    /// <summary>
    /// Registers the Explorer migration engine. Call once during host service
    /// registration.
    ///
    /// The <c>sources.config</c> <see cref="MigrationRunner"/> is resolved from
    /// the registered set inside its factory, on first resolution — NOT captured
    /// at registration time.
    /// </summary>
    public static IServiceCollection AddMigrationEngine(this IServiceCollection services)
    {
        // Discover and register this assembly's concrete migration classes by
        // base type, so adding a migration in this folder needs no manual DI
        // edit.
        foreach (var migrationType in MigrationDiscovery.DocumentMigrationTypesIn(
                     typeof(MigrationEngineRegistration).Assembly))
        {
            // Each migration type gets its own factory singleton, so all of them resolve together
            // through GetServices<IDocumentMigration>().
            services.AddSingleton(typeof(IDocumentMigration),
                sp => (IDocumentMigration)ActivatorUtilities.CreateInstance(sp, migrationType));
        }

        // Plugin-authored source records participate in the same migration
        // runtime as document-level migrations; the set is built once, as a
        // singleton.
        services.AddSingleton(sp =>
        {
            // Libraries are materialized once when the set is first built; library registrations
            // added after that point are not seen by this set.
            var libraries = sp.GetServices<ISourceLibraryMigrations>().ToList();
            return MigrationRunnerSet.Build(
                sp.GetServices<IDocumentMigration>().ToList(),
                configFile => ExplorerMigrationPasses.After(configFile, libraries));
        });
        // Resolved lazily from the built set, so a missing sources.config runner surfaces as an
        // exception on first use, not at startup.
        services.AddSingleton(sp =>
            sp.GetRequiredService<MigrationRunnerSet>().For("sources.config")
            ?? throw new InvalidOperationException("No sources.config migration runner was built."));

        return services;
    }
}
