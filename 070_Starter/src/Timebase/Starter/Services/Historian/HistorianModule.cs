using Timebase.Starter.Services.Abstractions;

namespace Timebase.Starter.Services.Historian;

/// <summary>
/// The Historian module.
/// </summary>
public sealed class HistorianModule : IServiceModule
{
    public string TypeName => "Timebase.Historian";
    public string DisplayName => "Historian";
    public Type ConfigType => typeof(HistorianConfig);
    /// <summary>
    /// Both paths are relative; debug walks up to the sibling project's net10.0 build output, which
    /// must track the target framework.
    /// </summary>
    public LaunchDescriptor Launch => new(published: @"..\Historian\Timebase.Historian.exe",
        debug: @"..\..\..\Timebase.Historian\src\Timebase.Historian\bin\Debug\net10.0\Timebase.Historian.exe");
}
