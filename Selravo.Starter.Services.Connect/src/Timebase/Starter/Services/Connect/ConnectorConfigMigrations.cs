using System.Collections.Generic;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Connect;

/// <summary>Plugin-owned schema migrations for Selravo.Connector.</summary>
public sealed class ConnectorConfigMigrations : IPluginSchemaMigrations
{
    public string PluginType => "Selravo.Connector";

    /// <remarks>
    /// Connector's config is embedded in services.config under the "Connector" section.
    /// </remarks>
    public string TargetConfigFile => "services.config";

    /// <summary>
    /// The schema version follows the plugin's release version, so it moves forward with each
    /// release of this assembly.
    /// </summary>
    public SemVer CurrentVersion => PluginRelease.Of<ConnectorConfigMigrations>();

    /// <summary>
    /// With no steps, moving to a newer version leaves the Connector section unchanged.
    /// </summary>
    public IReadOnlyList<IPluginSchemaStep> Steps => [];
}
