using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services.Bridge;

/// <summary>
/// Service module for the Selravo Bridge service.
/// </summary>
public sealed class BridgeModule : IServiceModule
{
	/// <inheritdoc />
	public string TypeName => "Selravo.Bridge";

	/// <inheritdoc />
	public string DisplayName => "Bridge";

	/// <inheritdoc />
	public Type ConfigType => typeof(BridgeConfig);

	/// <inheritdoc />
	public LaunchDescriptor? Launch => new LaunchDescriptor(
		@"..\Bridge\Selravo.Bridge.exe",
		@"..\..\..\Selravo.Bridge\src\Selravo.Bridge\bin\Debug\" + BuildInfo.Tfm + @"\Selravo.Bridge.exe");
}
