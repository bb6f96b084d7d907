using Timebase.Starter.Services.Abstractions;

namespace Timebase.Starter.Services.Bridge;

/// <summary>
/// Service module for the Timebase Bridge service.
/// </summary>
public sealed class BridgeModule : IServiceModule
{
	/// <inheritdoc />
	public string TypeName => "Timebase.Bridge";

	/// <inheritdoc />
	public string DisplayName => "Bridge";

	/// <inheritdoc />
	public Type ConfigType => typeof(BridgeConfig);

	/// <inheritdoc />
	public LaunchDescriptor? Launch => new LaunchDescriptor(
		@"..\Bridge\Timebase.Bridge.exe",
		@"..\..\..\Timebase.Bridge\src\Timebase.Bridge\bin\Debug\" + BuildInfo.Tfm + @"\Timebase.Bridge.exe");
}
