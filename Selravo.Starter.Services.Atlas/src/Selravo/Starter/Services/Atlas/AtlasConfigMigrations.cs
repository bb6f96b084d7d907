/*
 * Marks the Atlas entry in services.config as versioned at this plugin's release, with an empty
 * list of schema migration steps.
 */
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Atlas;

public sealed class AtlasConfigMigrations : IPluginSchemaMigrations
{
    public string PluginType => "Selravo.Atlas";
    public string TargetConfigFile => "services.config";

    public SemVer CurrentVersion => PluginRelease.Of<AtlasConfigMigrations>();

    public IReadOnlyList<IPluginSchemaStep> Steps => [];
}
