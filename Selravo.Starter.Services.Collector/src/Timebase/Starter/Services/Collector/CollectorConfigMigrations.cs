using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Collector;

/// <summary>
/// Per-plugin config schema migrations for the Collector.
/// There are currently no schema-changing migrations.
/// </summary>
public sealed class CollectorConfigMigrations : IPluginSchemaMigrations
{
    /// <inheritdoc />
    public string PluginType => "Selravo.Collector";

    /// <inheritdoc />
    public string TargetConfigFile => "services.config";

    /// <inheritdoc />
    public SemVer CurrentVersion => PluginRelease.Of<CollectorConfigMigrations>();

    /// <inheritdoc />
    public IReadOnlyList<IPluginSchemaStep> Steps => Array.Empty<IPluginSchemaStep>();
}
