using System;
using Timebase.Starter.Services.Abstractions;
namespace Timebase.Starter.Services.Explorer;
public sealed class ExplorerModule : IServiceModule
{
    /// <summary>
    /// Shared identifier with ExplorerConfigMigrations.PluginType; keep both strings identical.
    /// </summary>
    public string TypeName => "Timebase.Explorer";
    public string DisplayName => "Explorer";

    public Type ConfigType => typeof(ExplorerConfig);

    /// <summary>
    /// ExeName is relative to the launcher's installed layout; DevPath points into a Debug build
    /// output.
    /// </summary>
    public LaunchDescriptor Launch => new(
        ExeName: @"..\Explorer\Timebase.Explorer.exe",
        DevPath: @"..\..\..\Timebase.Explorer\src\Timebase.Explorer\bin\Debug\net10.0\Timebase.Explorer.exe");

    public ServiceConfigTransport ConfigTransport => ServiceConfigTransport.Structured;
}
