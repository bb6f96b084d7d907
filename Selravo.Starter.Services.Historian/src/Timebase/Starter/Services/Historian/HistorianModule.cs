/*
 * Registers the Historian as a service module, pairing its names with its config type and the
 * executables it launches.
 */
using Selravo.Starter.Services.Abstractions;

namespace Selravo.Starter.Services.Historian;

/// <summary>
/// The Historian module.
/// </summary>
public sealed class HistorianModule : IServiceModule
{
    /// <summary>
    /// Same string as the plugin type used by the Historian's config migrations.
    /// </summary>
    public string TypeName => "Selravo.Historian";
    public string DisplayName => "Historian";
    public Type ConfigType => typeof(HistorianConfig);
    /// <summary>
    /// Both paths are relative; the Debug path spells out the net10.0 folder literally.
    /// </summary>
    public LaunchDescriptor Launch => new(Release: @"..\Historian\Selravo.Historian.exe",
        Debug: @"..\..\..\Selravo.Historian\src\Selravo.Historian\bin\Debug\net10.0\Selravo.Historian.exe");
}
