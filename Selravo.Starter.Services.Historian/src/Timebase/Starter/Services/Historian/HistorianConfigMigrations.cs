using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Historian;

/// <summary>
/// The Historian's per-plugin schema migrations. Targets <c>services.config</c>; there are no
/// transforms yet.
/// </summary>
public sealed class HistorianConfigMigrations : IPluginSchemaMigrations
{
    /// <summary>
    /// Must equal HistorianModule.TypeName so migrations attach to the same plugin entry.
    /// </summary>
    public string PluginType => "Selravo.Historian";
    public string TargetConfigFile => "services.config";
    public SemVer CurrentVersion => PluginRelease.Of<HistorianConfigMigrations>();
    /// <summary>
    /// Empty list: no schema transforms run, so only the version is tracked.
    /// </summary>
    public IReadOnlyList<IPluginSchemaStep> Steps => [];
}
