using System;
using Selravo.Starter.Services.Abstractions;
namespace Selravo.Starter.Services.Explorer;
public sealed class ExplorerModule : IServiceModule
{
    /// <summary>
    /// Shared identifier with ExplorerConfigMigrations.PluginType; keep both strings identical.
    /// </summary>
    public string TypeName => "Selravo.Explorer";
    public string DisplayName => "Explorer";

    public Type ConfigType => typeof(ExplorerConfig);

    /// <summary>
    /// Release is relative to the launcher's installed layout; Debug points into a Debug build
    /// output.
    /// </summary>
    public LaunchDescriptor Launch => new(
        Release: @"..\Explorer\Selravo.Explorer.exe",
        Debug: @"..\..\..\Selravo.Explorer\src\Selravo.Explorer\bin\Debug\net10.0\Selravo.Explorer.exe");

    public ServiceConfigTransport ConfigTransport => ServiceConfigTransport.Structured;
}
