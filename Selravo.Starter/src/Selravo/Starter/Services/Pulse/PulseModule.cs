using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services.Pulse;

/// <summary>
/// Starter module that launches the Pulse service.
/// </summary>
public sealed class PulseModule : IServiceModule
{
    public string TypeName => "Selravo.Pulse";
    public string DisplayName => "Pulse";
    public Type ConfigType => typeof(PulseConfig);

    /// <summary>
    /// Both paths are relative; the debug path points into the sibling project's net10.0 build output.
    /// </summary>
    public LaunchDescriptor? Launch => new(
        Release: @"..\Pulse\Selravo.Pulse.exe",
        Debug: @"..\..\..\Selravo.Pulse\src\Selravo.Pulse\bin\Debug\net10.0\Selravo.Pulse.exe");
}
