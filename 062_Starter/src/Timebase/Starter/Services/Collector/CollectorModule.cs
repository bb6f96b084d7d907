using Timebase.Starter.Services.Abstractions;

namespace Timebase.Starter.Services.Collector;

/// <summary>
/// Starter module that launches the Collector service.
/// </summary>
public sealed class CollectorModule : IServiceModule
{
    /// <inheritdoc />
    public string TypeName => "Timebase.Collector";

    /// <inheritdoc />
    public string DisplayName => "Collector";

    /// <inheritdoc />
    public System.Type ConfigType => typeof(CollectorConfig);

    /// <inheritdoc />
    public LaunchDescriptor Launch => new(
        ReleaseRelativePath: @"..\Collector\Timebase.Collector.exe",
        SiblingRelativePath: @"..\..\..\Timebase.Collector\src\Timebase.Collector\bin\Debug\" + BuildInfo.Tfm + @"\Timebase.Collector.exe");
}
