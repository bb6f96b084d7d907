using System.Collections.Generic;
using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Explorer;

/// <summary>
/// Plugin-side migrations for the Explorer service's <c>services.config</c>.
/// Currently declares no steps.
///
/// <see cref="PluginRelease.Of{T}"/> reads this assembly's file version.
/// </summary>
public sealed class ExplorerConfigMigrations : IPluginSchemaMigrations
{
    /// <summary>
    /// Must equal ExplorerModule.TypeName so these migrations apply to the same service.
    /// </summary>
    public string PluginType => "Selravo.Explorer";
    public string TargetConfigFile => "services.config";
    /// <summary>
    /// Derived from the assembly file version, so a release bump moves the schema version even with
    /// no steps.
    /// </summary>
    public SemVer CurrentVersion => PluginRelease.Of<ExplorerConfigMigrations>();
    /// <summary>
    /// Empty list: no transformation runs on the settings file.
    /// </summary>
    public IReadOnlyList<IPluginSchemaStep> Steps { get; } = [];
}
