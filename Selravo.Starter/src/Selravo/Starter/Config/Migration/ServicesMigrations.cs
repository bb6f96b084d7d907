using Selravo.Core.Configuration;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Config.Migration;

/// <summary>
/// The migration pipeline of services.config: the envelope steps, and the per-type schema pass over
/// each service's <c>config</c> payload.
/// </summary>
public static class ServicesMigrations
{
    public const string ConfigFile = "services.config";
    public const string RecordsProperty = DocumentProjection.ServicesKey;
    public const string TypeProperty = "type";
    public const string PayloadProperty = "config";

    /// <summary>The schema axis the module versions are stamped under: the service records, by type.</summary>
    public static readonly SchemaAxis SchemaAxis = new(ConfigFile, new[] { RecordsProperty }, TypeProperty);

    /// <summary>Every release's envelope step, in ascending order.</summary>
    public static IReadOnlyList<IDocumentMigration> Steps() => [new ServicesV1Step()];

    /// <summary>The envelope runner: the steps, then the stamp at the current release.</summary>
    public static MigrationRunner DocumentRunner() => MigrationRunnerSet.Build(Steps()).For(ConfigFile);

    /// <summary>Migrates each service's payload through its module's schema chain.</summary>
    public static PluginSchemaPass SchemaPass(IReadOnlyList<IPluginSchemaMigrations> configMigrations) =>
        new(ConfigFile, RecordsProperty, configMigrations, TypeProperty, PayloadProperty);
}
