using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Selravo.Bridge.Configuration;
using Selravo.Core.Agent;
using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Bridge.Migration;

/// <summary>
/// Composes the <c>bridge.config</c> migration runner from every document-migration step in this assembly
/// followed by the plugin body pass, which migrates each instance's native <c>config</c> body through the
/// plugin's runtime chain.
/// </summary>
internal static class BridgeMigrationEngine
{
    /// <summary>Builds the bridge migration runner: every discovered document-migration step, then the plugin body pass.</summary>
    public static MigrationRunner BuildRunner(IReadOnlyList<IPluginSchemaMigrations>? plugins = null)
    {
        // Each discovered step type is built through its parameterless constructor, so BridgeStep
        // here mints ids with the real brg_ minter; a step type without one throws at activation.
        var steps = MigrationDiscovery.DocumentMigrationTypesIn(typeof(BridgeMigrationEngine).Assembly)
            .Select(t => (IDocumentMigration)Activator.CreateInstance(t)!)
            .ToList();

        // With no plugin chains supplied, the plugin body pass still runs but over an empty chain
        // list, so instance config bodies keep their shape.
        return MigrationRunnerSet.Build(steps, configFile => BridgeMigrationPasses.After(configFile, plugins ?? System.Array.Empty<IPluginSchemaMigrations>()))
            .For(BridgeConfigSchemas.ConfigFile)
            ?? throw new System.InvalidOperationException(
                "No bridge.config migration runner was built: the envelope chain is empty.");
    }

    /// <summary>Migrates a raw <c>bridge.config</c> root to the current version without committing it—the test-support entry; <c>null</c> when already current.</summary>
    public static MigratedBridgeDocument? Migrate(JsonObject root)
    {
        // The clone is taken before the run because the runner may rewrite the given root;
        // comparing against it is what detects "already current".
        var before = (JsonObject)root.DeepClone();
        var after = BuildRunner().Run(root, InMemoryMigrationContext.Empty);
        // A run that leaves the document deep-equal to its input returns null, so callers can skip
        // writing an unchanged file.
        return JsonNode.DeepEquals(before, after)
            ? null
            : new MigratedBridgeDocument(after, VersionHeader.ReadDocumentVersion(before), VersionHeader.ReadDocumentVersion(after));
    }

    /// <summary>Migrates a raw <c>settings.config</c> root to the current version — the test-support entry; <c>null</c> when already current.</summary>
    public static MigratedBridgeDocument? MigrateSettings(JsonObject root)
    {
        var before = (JsonObject)root.DeepClone();
        // Settings use their own step list and passes, not the assembly-discovered steps, so
        // bridge.config steps never touch settings.config here.
        var after = SettingsDocument.RunnerFor(SettingsSteps, BridgeMigrationPasses.SettingsPasses).Run(root, InMemoryMigrationContext.Empty);
        return JsonNode.DeepEquals(before, after)
            ? null
            : new MigratedBridgeDocument(after, VersionHeader.ReadDocumentVersion(before), VersionHeader.ReadDocumentVersion(after));
    }

    /// <summary>The settings migration steps (<see cref="BridgeSettings"/>).</summary>
    public static IReadOnlyList<IDocumentMigration> SettingsSteps { get; } = [new BridgeSettings()];
}

/// <summary>
/// DI registration of the bridge migration engine: every <see cref="IDocumentMigration"/> step discovered in
/// this assembly, the per-file <see cref="MigrationRunnerSet"/>, and the resolved <c>bridge.config</c> runner.
/// </summary>
internal static class BridgeMigrationEngineRegistration
{
    /// <summary>Registers the bridge migration steps, the per-file runner set, and the resolved <see cref="MigrationRunner"/>.</summary>
    public static IServiceCollection AddBridgeMigrationEngine(this IServiceCollection services)
    {
        // One singleton per discovered step type.
        foreach (var stepType in MigrationDiscovery.DocumentMigrationTypesIn(typeof(BridgeMigrationEngine).Assembly))
        {
            // Steps are created through the container here, unlike BuildRunner, so a step
            // constructor may take registered services.
            services.AddSingleton(typeof(IDocumentMigration), sp => (IDocumentMigration)ActivatorUtilities.CreateInstance(sp, stepType));
        }

        // The plugin body pass runs over every registered plugin chain.
        services.AddSingleton<MigrationRunnerSet>(sp => MigrationRunnerSet.Build(
            [.. sp.GetServices<IDocumentMigration>()],
            configFile => BridgeMigrationPasses.After(configFile,
                [.. sp.GetServices<IPluginSchemaMigrations>()])));
        // The runner is resolved from the runner set on first use and fails startup loudly when no
        // bridge.config step exists.
        services.AddSingleton(sp => sp.GetRequiredService<MigrationRunnerSet>().For(BridgeConfigSchemas.ConfigFile)
            ?? throw new System.InvalidOperationException("No bridge.config migration runner was built: the envelope chain is empty."));
        return services;
    }
}

/// <summary>
/// The ordered passes that run after the registered material steps.
/// </summary>
internal static class BridgeMigrationPasses
{
    /// <summary>The passes for the named config file: the plugin body pass over the <c>bridges</c> records, then,
    /// for settings.config, the settings passes.</summary>
    /// <param name="configFile">The config file whose walk runs the passes.</param>
    public static IReadOnlyList<IMigrationPass> After(string configFile, IReadOnlyList<IPluginSchemaMigrations> plugins) =>
        [
            new PluginSchemaPass(
                configFile, BridgeConfigSchemas.RecordsProperty, plugins, BridgeConfigSchemas.TypeProperty, BridgeConfigSchemas.ConfigProperty),
            .. string.Equals(configFile, "settings.config", System.StringComparison.OrdinalIgnoreCase)
                ? SettingsPasses(configFile)
                : System.Array.Empty<IMigrationPass>(),
        ];

    /// <summary>The settings.config passes (<see cref="BridgeSettings"/>): the legacy auth-mode conversion.</summary>
    public static IReadOnlyList<IMigrationPass> SettingsPasses(string configFile) =>
        [
            new LegacyAuthModePass(configFile,
                LegacyAuthModePass.BlockAt("Atlas", "Auth"),
                pascalKeys: true,
                // An explicit host client id pins the split and Bridge follows it.
                hostClientId: root => SameAsHostAuth.HostClientIdIn(root, "Bridge")),
        ];
}

/// <summary>
/// The settings.config v1 → v2 migration.
/// </summary>
internal sealed class BridgeSettings : IDocumentMigration
{
    /// <inheritdoc/>
    public string TargetConfigFile => "settings.config";

    /// <inheritdoc/>
    public SemVer Version => new(2, 0, 0);

    /// <summary>Folds pre-v2 authority statements into the embedded <c>Pulse</c> section.</summary>
    public JsonObject Up(JsonObject root, IMigrationContext ctx)
    {
        // Fold must run first: the agent defaults and Pulse completion below look for the Pulse
        // section that the fold produces.
        root = AuthUnderPulse.Fold(root); // first: the agent defaults below are filled under the folded Pulse section.
        ConfigurationTopUp.FillWhenPresent(AgentSectionDefaults.For(GageSectionPaths.UnderPulse), root, "Pulse");
        return PulseObjectCompletion.Fill(root, "Bridge");
    }
}
