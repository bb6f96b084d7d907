using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services.Collector;

/// <summary>
/// Starter module that launches the Collector service.
/// </summary>
public sealed class CollectorModule : IServiceModule
{
    /// <inheritdoc />
    public string TypeName => "Selravo.Collector";

    /// <inheritdoc />
    public string DisplayName => "Collector";

    /// <inheritdoc />
    public System.Type ConfigType => typeof(CollectorConfig);

    /// <inheritdoc />
    public LaunchDescriptor Launch => new(
        Release: @"..\Collector\Selravo.Collector.exe",
        Debug: @"..\..\..\Selravo.Collector\src\Selravo.Collector\bin\Debug\" + BuildInfo.Tfm + @"\Selravo.Collector.exe");
}
