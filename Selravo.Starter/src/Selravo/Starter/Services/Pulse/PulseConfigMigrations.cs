using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Pulse;

/// <summary>
/// Schema migrations for the Pulse entry in services.config. No steps yet.
/// </summary>
public sealed class PulseConfigMigrations : IPluginSchemaMigrations
{
    /// <summary>
    /// Must equal PulseModule.TypeName so migrations attach to the same service.
    /// </summary>
    public string PluginType => "Selravo.Pulse";
    public string TargetConfigFile => "services.config";
    public SemVer CurrentVersion => PluginRelease.Of<PulseConfigMigrations>();
    public IReadOnlyList<IPluginSchemaStep> Steps => [];
}
