using Selravo.Core.Configuration.Abstractions;
using Selravo.Core.Configuration.Migration;

namespace Selravo.Starter.Services.Bridge;

/// <summary>
/// Declares the schema-migration steps for the Bridge's plugin-owned entry, which lives in
/// the shared <c>services.config</c> file. The shape is already current, so there are no steps.
/// </summary>
public sealed class BridgeConfigMigrations : IPluginSchemaMigrations
{
	/// <inheritdoc />
	public string PluginType => "Selravo.Bridge";

	/// <inheritdoc />
	public string TargetConfigFile => "services.config";

	/// <inheritdoc />
	public SemVer CurrentVersion => PluginRelease.Of<BridgeConfigMigrations>();

	/// <inheritdoc />
	public IReadOnlyList<IPluginSchemaStep> Steps => [];
}
